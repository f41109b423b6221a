namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// A plane in 3D. Hessian holds its Hessian normal form (a, b, c, d with a·x + b·y + c·z + d = 0);
    /// Transform, when set, is the 4×4 matrix (16 values, row after row) that places the plane's
    /// own 2D coordinates in the model.
    /// </summary>
    public class Plane
    {
        public double[] Hessian { get; set; }
        public double[] Transform { get; set; }
    }
}
