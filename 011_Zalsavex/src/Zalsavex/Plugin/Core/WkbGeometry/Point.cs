namespace Zalsavex.Plugin.Core.WkbGeometry
{
    /// <summary>
    /// A 2D point of a WKB ring.
    /// </summary>
    public readonly struct Point
    {
        public double X { get; }

        public double Y { get; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public bool IsCloseTo(Point other, double tolerance) =>
            System.Math.Abs(X - other.X) <= tolerance && System.Math.Abs(Y - other.Y) <= tolerance;
    }
}
