using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Serialization.Json.Model
{
    /* We will have SketchPolyline object which has UserPoints along with plane, geometry and metadata.
    * The actual geometry of the looks like array of dimension 3:
    * "[[x11,y11,z11],[x22,y22,z22],[x33,y33,z33]]" -> This array can contain upto 3 points and the coordinate [x33,y33,z33]
    * in this case will may be equal to [x22,y33,z33(if plane is yz plane)] or [x33,y22,z33(if plane is xz plane)] or [x11,y22,z33(if plane is xy plane)]
    * [x22,y33,z33]
    * the List<Point2> UserPoints is what we will use to create SketchPolyline. The SketchPolyline will be created with SketchPolyline(IEnumerable<Point2>)
    * The plane attribute is used to create plane on which sketch will lie this will be used from the 3 Almetia Planes , XY_PLANE, 
    * ZY_PLANE, XZ_PLANE. If plane other than rhino Plane is used then system may crash */
    public sealed class SketchPolyline : BaseObject
    {
        /// <summary>
        /// Fixed SketchPolyline type code; Geometry is the polyline through UserPoints on Plane.
        /// </summary>
        public override uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.SketchPolyline;
        public List<Point2> UserPoints { get; set; }
        public double[] SketchTransform { get; set; }
        public Plane Plane { get; set; }
        public PolyLine2 Geometry { get; set; }
        /// <summary>
        /// Drawing order among sketch objects.
        /// </summary>
        public double Order { get; set; }
        public IStyleComponent[] Styles { get; set; }
    }
}
