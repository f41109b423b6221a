/*
 * An immutable 3D position: the constructor sets X, Y and Z once, and nothing can change them
 * afterwards.
 */
namespace Almetia.Core.Model.Math
{
    /// <summary>
    /// A position in 3D.
    /// </summary>
    public sealed class Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}
