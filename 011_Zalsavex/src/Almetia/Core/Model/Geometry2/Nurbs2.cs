using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// A NURBS curve in plane coordinates, as drawn freehand: control points with their weights,
    /// and the knot vector of a curve of the given degree.
    /// </summary>
    public class Nurbs2 : IGeometry2
    {
        public int Degree { get; set; }
        public List<Point2> ControlPoints { get; set; }
        public List<double> Weights { get; set; }
        public List<double> Knots { get; set; }
    }
}
