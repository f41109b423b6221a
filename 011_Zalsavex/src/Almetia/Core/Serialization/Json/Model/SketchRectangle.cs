using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;


namespace Almetia.Core.Serialization.Json.Model
{
    /* We will have SketchRectangle object which has UserPoints along with plane, geometry and metadata.
    * The actual geometry of the looks like array of dimension 3:
    * "[[x11,y11,z11],[x22,y22,z22]]. In most cases it will contain only 2 diagonal points of the rectangle and we calculate the mid/third 
    * point to create rectangle . This is done because rhino rectangle accepts plane , xdimension and ydim as input.
    * This array can also contain only the points and the points will be the 3rd point of rhino rectangle function. In our case
    * we will provide 2 points which we use to create the geometry.
    * The geometry will be polyline of the form [[x11,y11,z11],[x22,y22,z22],[x33,y33,z33],[x11,y11,z11]] where [x33,y33,z33] is the 3rd 
    * point from rhino rectangle function and [x11,y11,z11] is the 1st point from rhino rectangle function.
    * the List<Point2> UserPoints is what we will use to create SketchRectangle. The SketchRectangle will be created with 
    * SketchRectangle(IEnumerable<Point2>) 
    * The plane attribute is used to create plane on which sketch will lie this will be used from the 3 Almetia Planes , XY_PLANE, 
    * ZY_PLANE, XZ_PLANE. If plane other than rhino Plane is used then system may crash*/
    
    public sealed class SketchRectangle : BaseObject
    {
        /// <summary>
        /// Fixed SketchRectangle type code; two diagonal user points fix the rectangle, and
        /// Geometry is its closed outline.
        /// </summary>
        public override uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.SketchRectangle;
        public List<Point2> UserPoints { get; set; }
        public double[] SketchTransform { get; set; }
        public Plane Plane { get; set;}
        /// <summary>
        /// Side lengths measured in the rectangle's Plane.
        /// </summary>
        public double Length { get; set; }
        public double Width { get; set; }
        /// <summary>
        /// Closed outline that repeats its first point as the last.
        /// </summary>
        public PolyLine2 Geometry { get; set; }

        /// <summary>
        /// Drawing order among sketch objects.
        /// </summary>
        public double Order { get; set; }
        public IStyleComponent[] Styles { get; set; }
    }
}
