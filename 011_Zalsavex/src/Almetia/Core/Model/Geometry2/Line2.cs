namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// A straight segment between two plane points.
    /// </summary>
    public class Line2 : IGeometry2
    {
        public Point2 Start { get; set; }
        public Point2 End { get; set; }
    }
}
