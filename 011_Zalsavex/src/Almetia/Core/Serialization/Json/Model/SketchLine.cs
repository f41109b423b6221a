using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;


namespace Almetia.Core.Serialization.Json.Model
{
    /* We will have SketchLine object which has UserPoints along with plane, geometry and metadata.
    * The actual geometry of the looks like array of dimension 3:
    * "[[x11,y11,z11],[x22,y22,z22],[x33,y33,z33]]" -> This array can contain only 2 points and the coordinate [x33,y33,z33]
    * in this case will may be equal to [x22,y33,z33(if plane is yz plane)] or [x33,y22,z33(if plane is xz plane)] or
    * 
    * the List<Point2> UserPoints is what we will use to create SketchLine. The SketchLine will be created with SketchLine(IEnumerable<Point2>)
    * The plane attribute is used to create plane on which sketch will lie this will be used from the 3 Almetia Planes , XY_PLANE, 
    * ZY_PLANE, ZX_PLANE. If we plane other than rhino Plane then system will crash */
    public sealed class SketchLine : BaseObject
    {
        /// <summary>
        /// Fixed SketchLine type code; UserPoints are the points picked on Plane, and Geometry is
        /// the line built from them.
        /// </summary>
        public override uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.SketchLine;
        public List<Point2> UserPoints { get; set; }
        /// <summary>
        /// Raw transform numbers; the length is set by the sender.
        /// </summary>
        public double[] SketchTransform { get; set; }
        public Plane Plane { get; set;}
        public Line2 Geometry { get; set; }

        /// <summary>
        /// Drawing order among sketch objects.
        /// </summary>
        public double Order { get; set; }
        public IStyleComponent[] Styles { get; set; }
    }
}
