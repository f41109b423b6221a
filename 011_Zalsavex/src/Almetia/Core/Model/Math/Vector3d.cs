namespace Almetia.Core.Model.Math
{
    /// <summary>
    /// A direction in 3D.
    /// </summary>
    public sealed class Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Right-handed: x × y gives z.
        /// </summary>
        public Vector3d CrossProduct(Vector3d other) =>
            new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

        public double LengthSquared() => X * X + Y * Y + Z * Z;
    }
}
