namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// A point in the 2D coordinates of a plane.
    /// </summary>
    public class Point2
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
