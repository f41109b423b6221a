namespace Almetia.Core.Model.Math
{
    /// <summary>
    /// A 3D transform as a 4×4 matrix acting on column vectors (x, y, z, 1).
    /// </summary>
    public sealed class Transform3d
    {
        public Transform3d(double[,] matrix)
        {
            Matrix = (double[,])matrix.Clone();
        }

        public double[,] Matrix { get; }
    }
}
