/*
 * An origin with X and Z axes, where Y is derived as Z × X; ToLocal returns the inverse of the
 * transform ToParent builds.
 */
namespace Almetia.Core.Model.Math;

public sealed class CoordinateSystem3d
{
    public CoordinateSystem3d(Point3d origin, Vector3d z, Vector3d x)
    {
        Origin = origin;
        ZAxis = z;
        XAxis = x;

        // Unit X and Z give a unit Y only when they are perpendicular, so this checks for an
        // orthonormal frame within 1e-6. For example, X=(1,0,0) and Z=(0,0,1) give Y=(0,1,0).
        if (!Validate())
            throw new ArgumentException("Invalid coordinate system");
    }

    /// <summary>
    /// Uses the standard axes and skips validation; the property setters below do not validate
    /// either.
    /// </summary>
    public CoordinateSystem3d()
    {
        Origin = new(0, 0, 0);
        ZAxis = new(0, 0, 1);
        XAxis = new(1, 0, 0);
    }

    public Point3d Origin { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis => ZAxis.CrossProduct(XAxis);

    public ITransform3d ToParent()
    {
        return new RigidTransform3d(this);
    }

    public ITransform3d ToLocal()
    {
        return new RigidTransform3d(this).Invert();
    }

    private bool Validate()
    {
        if (System.Math.Abs(XAxis.LengthSquared() - 1) > Constants.PositionalTolerance)
            return false;

        if (System.Math.Abs(ZAxis.LengthSquared() - 1) > Constants.PositionalTolerance)
            return false;

        if (System.Math.Abs(YAxis.LengthSquared() - 1) > Constants.PositionalTolerance)
            return false;

        return true;
    }
}
