// Stand-in for RhinoCommon's Rhino.Geometry point and vector structs (Point3d, Point3f, Point2d, Vector3d, Interval):
// the members the plug-ins call, with real arithmetic.
namespace Rhino.Geometry;

public partial struct Point3d : IEquatable<Point3d>
{
    public double X;
    public double Y;
    public double Z;

    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public readonly bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public readonly double DistanceTo(Point3d other) => (this - other).Length;

    public void Transform(Transform xform)
    {
        var w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
        // A zero w is treated as 1 in this stub, so the affine part is applied undivided;
        // RhinoCommon instead keeps the reciprocal weight at 0 when w is 0, which sends the point
        // to (0,0,0).
        if (w == 0) w = 1;
        var x = (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w;
        var y = (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w;
        var z = (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w;
        X = x; Y = y; Z = z;
    }

    public readonly bool EpsilonEquals(Point3d other, double epsilon) =>
        RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Point3d operator /(Point3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public static implicit operator Point3d(Point3f p) => new(p);
    public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);

    public readonly bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Point3d p && Equals(p);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public partial struct Point3f : IEquatable<Point3f>
{
    public float X;
    public float Y;
    public float Z;

    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

    public readonly bool Equals(Point3f other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Point3f p && Equals(p);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public partial struct Point2d : IEquatable<Point2d>
{
    public double X;
    public double Y;

    public Point2d(double x, double y) { X = x; Y = y; }

    public readonly bool Equals(Point2d other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Point2d p && Equals(p);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y}");
}

public partial struct Vector3d : IEquatable<Vector3d>
{
    public double X;
    public double Y;
    public double Z;

    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public readonly double Length => Math.Sqrt(SquareLength);
    public readonly double SquareLength => X * X + Y * Y + Z * Z;
    public readonly bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    /// <summary>Scales the vector to length 1; false (and unchanged) for a zero or invalid vector.</summary>
    public bool Unitize()
    {
        var length = Length;
        if (!IsValid || length <= double.Epsilon) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    public void Transform(Transform xform)
    {
        var x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
        var y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
        var z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
        X = x; Y = y; Z = z;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
        return Math.Acos(Math.Clamp(a * b, -1.0, 1.0));
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    /// <summary>Dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

    public readonly bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3d v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public partial struct Interval : IEquatable<Interval>
{
    public double T0;
    public double T1;

    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

    public readonly double Min => Math.Min(T0, T1);
    public readonly double Max => Math.Max(T0, T1);
    public readonly double Mid => (T0 + T1) / 2.0;
    public readonly double Length => T1 - T0;
    public readonly double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
    public readonly double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);

    public readonly bool Equals(Interval other) => T0 == other.T0 && T1 == other.T1;
    public override readonly bool Equals(object? obj) => obj is Interval i && Equals(i);
    public override readonly int GetHashCode() => HashCode.Combine(T0, T1);
}
