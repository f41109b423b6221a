// Stand-in for RhinoCommon's Rhino.Geometry value shapes (Plane, BoundingBox, Line, Polyline, Arc, Circle, Ellipse,
// Cylinder, Ray3d): the members the plug-ins call, with real maths.
namespace Rhino.Geometry;

public partial struct Plane : IEquatable<Plane>
{
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }

    /// <summary>A plane through origin spanned by xDirection and yDirection (y is made orthogonal to x).</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var x = xDirection;
        x.Unitize();
        var z = Vector3d.CrossProduct(x, yDirection);
        z.Unitize();
        var y = Vector3d.CrossProduct(z, x);
        y.Unitize();
        Origin = origin; XAxis = x; YAxis = y; ZAxis = z;
    }

    /// <summary>A plane through origin with the given normal; the x axis is chosen perpendicular to it.</summary>
    public Plane(Point3d origin, Vector3d normal)
    {
        var z = normal;
        z.Unitize();
        var helper = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
        var y = Vector3d.CrossProduct(z, helper);
        y.Unitize();
        var x = Vector3d.CrossProduct(y, z);
        x.Unitize();
        Origin = origin; XAxis = x; YAxis = y; ZAxis = z;
    }

    public static Plane WorldXY => new() { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
    public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

    public readonly Vector3d Normal => ZAxis;
    /// <summary>
    /// Only the origin and the x and z axes are checked, and perpendicularity is not; RhinoCommon's
    /// IsValid also requires all three axes to be unit vectors at right angles to each other.
    /// </summary>
    public readonly bool IsValid => Origin.IsValid && XAxis.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-8 && Math.Abs(XAxis.Length - 1) < 1e-8;

    public readonly Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    public readonly Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

    public readonly bool ClosestParameter(Point3d testPoint, out double s, out double t)
    {
        var d = testPoint - Origin;
        s = d * XAxis;
        t = d * YAxis;
        return true;
    }

    public readonly double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

    /// <summary>Reverses the normal by swapping the x and y axes.</summary>
    public void Flip()
    {
        (XAxis, YAxis) = (YAxis, XAxis);
        ZAxis = -ZAxis;
    }

    public bool Transform(Transform xform)
    {
        var origin = Origin; origin.Transform(xform);
        var x = XAxis; x.Transform(xform);
        var y = YAxis; y.Transform(xform);
        this = new Plane(origin, x, y);
        return IsValid;
    }

    public readonly bool Equals(Plane other) => Origin == other.Origin && XAxis == other.XAxis && YAxis == other.YAxis && ZAxis == other.ZAxis;
    public override readonly bool Equals(object? obj) => obj is Plane p && Equals(p);
    public override readonly int GetHashCode() => HashCode.Combine(Origin, XAxis, YAxis, ZAxis);
}

public partial struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

    public BoundingBox(IEnumerable<Point3d> points) : this()
    {
        this = Empty;
        foreach (var point in points) Union(point);
    }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public readonly bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public readonly Point3d Center => (Min + Max) / 2.0;
    public readonly Vector3d Diagonal => Max - Min;

    public void Union(Point3d point)
    {
        if (!IsValid)
        {
            Min = point; Max = point;
            return;
        }
        Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
        Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
    }

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        Union(other.Min);
        Union(other.Max);
    }

    public readonly Point3d[] GetCorners()
    {
        if (!IsValid) return [];
        var (a, b) = (Min, Max);
        return
        [
            new(a.X, a.Y, a.Z), new(b.X, a.Y, a.Z), new(b.X, b.Y, a.Z), new(a.X, b.Y, a.Z),
            new(a.X, a.Y, b.Z), new(b.X, a.Y, b.Z), new(b.X, b.Y, b.Z), new(a.X, b.Y, b.Z)
        ];
    }

    /// <summary>Replaces the box with the axis-aligned box of its transformed corners.</summary>
    public bool Transform(Transform xform)
    {
        if (!IsValid) return false;
        var corners = GetCorners();
        for (var i = 0; i < corners.Length; i++) corners[i].Transform(xform);
        this = new BoundingBox(corners);
        return IsValid;
    }
}

public partial struct Line : IEquatable<Line>
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }

    public Point3d From { get; set; }
    public Point3d To { get; set; }

    public readonly Vector3d Direction => To - From;
    public readonly Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
    public readonly double Length => From.DistanceTo(To);
    public readonly bool IsValid => From.IsValid && To.IsValid && From != To;
    public readonly Point3d PointAt(double t) => From + (To - From) * t;

    public readonly double ClosestParameter(Point3d point)
    {
        var d = Direction;
        var lengthSquared = d * d;
        return lengthSquared == 0 ? 0 : ((point - From) * d) / lengthSquared;
    }

    public readonly Point3d ClosestPoint(Point3d point, bool limitToFiniteSegment)
    {
        var t = ClosestParameter(point);
        if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
        return PointAt(t);
    }

    public readonly bool Equals(Line other) => From == other.From && To == other.To;
    public override readonly bool Equals(object? obj) => obj is Line l && Equals(l);
    public override readonly int GetHashCode() => HashCode.Combine(From, To);
}

public partial class Polyline : List<Point3d>
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }

    public bool IsClosed => Count > 2 && this[0].EpsilonEquals(this[Count - 1], RhinoMath.ZeroTolerance);
    public Polyline Duplicate() => new(this);
}

public partial struct Circle
{
    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public readonly bool IsValid => Radius > 0 && Plane.IsValid;
}

public partial struct Arc
{
    public Arc(Plane plane, double radius, double angleRadians) : this(new Circle(plane, radius), new Interval(0, angleRadians)) { }
    public Arc(Circle circle, Interval angleIntervalRadians)
    {
        Plane = circle.Plane;
        Radius = circle.Radius;
        AngleDomain = angleIntervalRadians;
    }

    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public Interval AngleDomain { get; set; }

    public readonly double StartAngle => AngleDomain.T0;
    public readonly double EndAngle => AngleDomain.T1;
    public readonly double Angle => AngleDomain.Length;
    public readonly Point3d Center => Plane.Origin;
    public readonly bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
    /// <summary>
    /// Any non-zero angle passes here, including negative angles and angles above 2π; RhinoCommon's
    /// IsValid also requires an increasing angle domain no longer than a full turn.
    /// </summary>
    public readonly bool IsValid => Radius > 0 && Plane.IsValid && Angle != 0;
    public readonly Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
}

public partial struct Ellipse
{
    public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }

    public Plane Plane { get; set; }
    public double Radius1 { get; set; }
    public double Radius2 { get; set; }
}

public partial struct Cylinder
{
    /// <summary>A finite cylinder: a base circle and the heights of its two ends along the circle's normal.</summary>
    public Cylinder(Circle baseCircle, double height)
    {
        BasePlane = baseCircle.Plane;
        Radius = baseCircle.Radius;
        Height1 = 0;
        Height2 = height;
    }

    public Plane BasePlane { get; set; }
    public double Radius { get; set; }
    public double Height1 { get; set; }
    public double Height2 { get; set; }

    public readonly Point3d Center => BasePlane.Origin;
    public readonly Vector3d Axis => BasePlane.ZAxis;
    public readonly bool IsFinite => Height1 != Height2;
    public readonly bool IsValid => Radius > 0 && BasePlane.IsValid;
}

public partial struct Ray3d
{
    public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

    public Point3d Position { get; }
    public Vector3d Direction { get; }
    public readonly Point3d PointAt(double t) => Position + Direction * t;
}
