// Stand-in for RhinoCommon's curves (Curve, LineCurve, PolylineCurve, ArcCurve, NurbsCurve, PolyCurve): evaluation,
// tessellation, plane/arc/linearity tests and NURBS conversion, computed for real.
using System.Text.Json.Nodes;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class Curve : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Curve;

    public abstract Interval Domain { get; set; }
    public abstract Point3d PointAt(double t);

    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance && !IsLinear();

    /// <summary>Points at evenly spaced parameters (count segments), for tests that look at the whole curve.</summary>
    protected virtual IEnumerable<Point3d> SamplePoints(int segments)
    {
        for (var i = 0; i <= segments; i++)
        {
            yield return PointAt(Domain.ParameterAt((double)i / segments));
        }
    }

    public virtual bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null!;
        return false;
    }

    /// <summary>
    /// A polyline approximation: spans are halved until the chord is within tolerance of the curve and the turning
    /// angle within angleTolerance (radians), and no edge is longer than maxEdgeLength (0 = any length).
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        if (TryGetPolyline(out var exact))
        {
            return new PolylineCurve(exact);
        }

        tolerance = tolerance > 0 ? tolerance : 0.01;
        var points = new Polyline { PointAt(Domain.T0) };
        var spans = new Stack<(double T0, double T1, int Depth)>();
        const int initialSpans = 4;
        for (var i = initialSpans - 1; i >= 0; i--)
        {
            spans.Push((Domain.ParameterAt((double)i / initialSpans), Domain.ParameterAt((double)(i + 1) / initialSpans), 0));
        }

        while (spans.Count > 0)
        {
            var (t0, t1, depth) = spans.Pop();
            var a = PointAt(t0);
            var b = PointAt(t1);
            var mid = PointAt((t0 + t1) / 2);
            var chordLength = a.DistanceTo(b);
            var deviation = new Line(a, b).ClosestPoint(mid, true).DistanceTo(mid);
            var turn = angleTolerance > 0 ? Vector3d.VectorAngle(mid - a, b - mid) : 0;
            var tooLong = maximumLength > 0 && chordLength > maximumLength;
            var bigEnough = minimumLength <= 0 || chordLength > 2 * minimumLength;
            if (depth < 16 && bigEnough && (deviation > tolerance || tooLong || turn > angleTolerance))
            {
                spans.Push(((t0 + t1) / 2, t1, depth + 1));
                spans.Push((t0, (t0 + t1) / 2, depth + 1));
                continue;
            }
            points.Add(b);
        }

        return new PolylineCurve(points);
    }

    public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

    public virtual bool IsLinear(double tolerance)
    {
        var line = new Line(PointAtStart, PointAtEnd);
        if (line.Length <= tolerance) return false;
        return SamplePoints(64).All(p => line.ClosestPoint(p, false).DistanceTo(p) <= tolerance);
    }

    /// <summary>The plane of a planar curve; false for a curve whose points do not span one plane.</summary>
    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

    public virtual bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        var points = SamplePoints(64).ToList();
        var origin = points[0];
        var far = points.OrderByDescending(p => p.DistanceTo(origin)).First();
        var xAxis = far - origin;
        if (xAxis.Length <= tolerance) return false;
        Vector3d normal = default;
        foreach (var p in points)
        {
            var candidate = Vector3d.CrossProduct(xAxis, p - origin);
            if (candidate.Length > normal.Length) normal = candidate;
        }
        var candidatePlane = normal.Length > tolerance * xAxis.Length
            ? new Plane(origin, xAxis, Vector3d.CrossProduct(normal, xAxis))
            : new Plane(origin, xAxis, Vector3d.CrossProduct(PerpendicularTo(xAxis), xAxis));
        if (points.Any(p => Math.Abs(candidatePlane.DistanceTo(p)) > Math.Max(tolerance, 1e-9)))
        {
            return false;
        }
        plane = candidatePlane;
        return true;
    }

    private static Vector3d PerpendicularTo(Vector3d v) => new Plane(Point3d.Origin, v).YAxis;

    public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);

    /// <summary>True when every point of the curve lies on the circle through its start, middle and end.</summary>
    public virtual bool TryGetArc(out Arc arc, double tolerance)
    {
        arc = default;
        if (!TryGetPlane(out var plane, tolerance) || IsLinear(tolerance)) return false;
        var a = PointAtStart;
        var b = PointAt(Domain.ParameterAt(1.0 / 3));
        var c = PointAt(Domain.ParameterAt(2.0 / 3));
        if (!CircleThrough(a, b, c, plane.ZAxis, out var center, out var radius)) return false;
        if (SamplePoints(64).Any(p => Math.Abs(p.DistanceTo(center) - radius) > Math.Max(tolerance, 1e-9))) return false;
        var circlePlane = new Plane(center, a - center, Vector3d.CrossProduct(plane.ZAxis, a - center));
        double AngleOf(Point3d p)
        {
            circlePlane.ClosestParameter(p, out var x, out var y);
            var angle = Math.Atan2(y, x);
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        var mid = AngleOf(PointAt(Domain.Mid));
        var end = IsClosed ? 2 * Math.PI : AngleOf(PointAtEnd);
        if (end <= RhinoMath.ZeroTolerance) end = 2 * Math.PI;
        if (mid > end)
        {
            // Runs clockwise about the fitted normal: flip the plane so the arc runs counter-clockwise.
            circlePlane = new Plane(center, a - center, -circlePlane.YAxis);
            end = IsClosed ? 2 * Math.PI : AngleOf(PointAtEnd);
        }
        arc = new Arc(new Circle(circlePlane, radius), new Interval(0, end));
        return true;
    }

    private static bool CircleThrough(Point3d a, Point3d b, Point3d c, Vector3d normal, out Point3d center, out double radius)
    {
        var ab = b - a;
        var ac = c - a;
        var n = Vector3d.CrossProduct(ab, ac);
        var denominator = 2 * (n * n);
        center = Point3d.Unset;
        radius = 0;
        if (denominator <= 1e-20) return false;
        var offset = (Vector3d.CrossProduct(n, ab) * (ac * ac) + Vector3d.CrossProduct(ac, n) * (ab * ab)) / denominator;
        center = a + offset;
        radius = offset.Length;
        return true;
    }

    public bool IsCircle() => IsCircle(RhinoMath.ZeroTolerance);
    public bool IsCircle(double tolerance) => IsClosed && TryGetArc(out var arc, tolerance) && arc.IsCircle;

    public bool TryGetEllipse(out Ellipse ellipse) => TryGetEllipse(out ellipse, RhinoMath.ZeroTolerance);

    /// <summary>
    /// True for a planar curve whose points satisfy one ellipse equation: the axes are found from the points
    /// farthest from and nearest to the centre of the curve's points (a closed curve) or of its bounding box.
    /// </summary>
    public virtual bool TryGetEllipse(out Ellipse ellipse, double tolerance)
    {
        ellipse = default;
        if (!TryGetPlane(out var plane, tolerance) || IsLinear(tolerance) || TryGetArc(out _, tolerance)) return false;
        var points = SamplePoints(128).ToList();
        if (IsClosed) points.RemoveAt(points.Count - 1);
        var center = new BoundingBox(points).Center;
        if (IsClosed)
        {
            center = Point3d.Origin;
            foreach (var p in points) center += (Vector3d)p;
            center /= points.Count;
        }
        var major = points.OrderByDescending(p => p.DistanceTo(center)).First();
        var xAxis = major - center;
        var r1 = xAxis.Length;
        var ellipsePlane = new Plane(center, xAxis, Vector3d.CrossProduct(plane.ZAxis, xAxis));
        var r2 = 0.0;
        foreach (var p in points)
        {
            ellipsePlane.ClosestParameter(p, out var x, out var y);
            var rest = 1 - (x * x) / (r1 * r1);
            if (rest > 1e-6) r2 = Math.Max(r2, Math.Abs(y) / Math.Sqrt(rest));
        }
        if (r2 <= tolerance) return false;
        foreach (var p in points)
        {
            ellipsePlane.ClosestParameter(p, out var x, out var y);
            var value = (x * x) / (r1 * r1) + (y * y) / (r2 * r2);
            if (Math.Abs(value - 1) > 1e-6 + tolerance) return false;
        }
        ellipse = new Ellipse(ellipsePlane, r1, r2);
        return true;
    }

    public bool IsEllipse() => TryGetEllipse(out _);

    /// <summary>
    /// Any curve type that does not override this gives null, PolyCurve among them. RhinoCommon
    /// instead gives a NURBS form for a valid polycurve and other curve types, so callers of this
    /// stub must be ready for null.
    /// </summary>
    public virtual NurbsCurve? ToNurbsCurve() => null;

    /// <summary>
    /// The box only encloses sampled points: the two ends for a LineCurve, the vertices for a
    /// PolylineCurve, evenly spaced parameters otherwise. For an arc or NURBS curve it can fall
    /// short of the curve between samples, whereas RhinoCommon's box with accurate set to true is
    /// tight.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => new(SamplePoints(accurate ? 256 : 32));
}

public partial class LineCurve : Curve
{
    private Interval domain = new(0, 1);

    public LineCurve(Point3d from, Point3d to) { Line = new Line(from, to); }
    public LineCurve(Line line) : this(line.From, line.To) { }

    public Line Line { get; set; }
    public override Interval Domain { get => domain; set => domain = value; }
    public override bool IsClosed => false;
    public override Point3d PointAt(double t) => Line.PointAt(domain.NormalizedParameterAt(t));
    protected override IEnumerable<Point3d> SamplePoints(int segments) => [Line.From, Line.To];
    public override bool IsLinear(double tolerance) => Line.Length > tolerance;

    public override bool TryGetPolyline(out Polyline polyline)
    {
        polyline = new Polyline { Line.From, Line.To };
        return true;
    }

    /// <summary>
    /// Always false in this stub, so a LineCurve never reports a plane. RhinoCommon returns true
    /// for a line, with a plane that contains it.
    /// </summary>
    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        return false;
    }

    public override NurbsCurve ToNurbsCurve() => NurbsCurve.CreateDegree1([Line.From, Line.To], domain);

    public override bool Transform(Transform xform)
    {
        var from = Line.From; from.Transform(xform);
        var to = Line.To; to.Transform(xform);
        Line = new Line(from, to);
        return true;
    }

    internal override JsonObject ToJson() => new() { ["type"] = "line", ["from"] = JsonGeometry.Write(Line.From), ["to"] = JsonGeometry.Write(Line.To) };
}

/// <summary>A polyline curve: parameter i is the i-th point, segments are straight.</summary>
public partial class PolylineCurve : Curve
{
    private readonly List<Point3d> points;

    public PolylineCurve(IEnumerable<Point3d> points) { this.points = points.ToList(); }

    /// <summary>
    /// The setter ignores the value, so the domain stays 0 to point count − 1. In RhinoCommon,
    /// setting Domain reparameterizes the curve.
    /// </summary>
    public override Interval Domain { get => new(0, Math.Max(0, points.Count - 1)); set { } }
    public override bool IsClosed => points.Count > 3 && points[0].DistanceTo(points[^1]) <= RhinoMath.ZeroTolerance;

    public override Point3d PointAt(double t)
    {
        if (points.Count == 0) return Point3d.Unset;
        if (points.Count == 1) return points[0];
        t = Math.Clamp(t, 0, points.Count - 1);
        var i = Math.Min((int)Math.Floor(t), points.Count - 2);
        return new Line(points[i], points[i + 1]).PointAt(t - i);
    }

    protected override IEnumerable<Point3d> SamplePoints(int segments) => points;

    public override bool TryGetPolyline(out Polyline polyline)
    {
        polyline = new Polyline(points);
        return true;
    }

    public Polyline ToPolyline() => new(points);

    public override NurbsCurve ToNurbsCurve() => NurbsCurve.CreateDegree1(points, Domain);

    public override bool Transform(Transform xform)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            p.Transform(xform);
            points[i] = p;
        }
        return true;
    }

    internal override JsonObject ToJson() => new() { ["type"] = "polyline", ["points"] = JsonGeometry.Write(points) };
}

public partial class ArcCurve : Curve
{
    public ArcCurve(Arc arc) { Arc = arc; }
    public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }

    public Arc Arc { get; private set; }
    /// <summary>
    /// Setting Domain does nothing here. RhinoCommon reparameterizes the arc curve to the given
    /// interval.
    /// </summary>
    public override Interval Domain { get => Arc.AngleDomain; set { } }
    public override bool IsClosed => Arc.IsCircle;
    public override Point3d PointAt(double t) => Arc.PointAt(t);
    public override bool IsLinear(double tolerance) => false;

    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Arc.Plane;
        return true;
    }

    public override bool TryGetArc(out Arc arc, double tolerance)
    {
        arc = Arc;
        return true;
    }

    public override bool TryGetEllipse(out Ellipse ellipse, double tolerance)
    {
        ellipse = default;
        return false;
    }

    /// <summary>The exact rational quadratic NURBS form: spans of at most 90 degrees, middle weights cos(half span).</summary>
    public override NurbsCurve ToNurbsCurve()
    {
        var sweep = Arc.Angle;
        var spans = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
        var step = sweep / spans;
        var weight = Math.Cos(step / 2);
        var nurbs = new NurbsCurve(3, 2 * spans + 1);
        for (var i = 0; i < spans; i++)
        {
            var a0 = Arc.StartAngle + i * step;
            var a1 = a0 + step;
            var p0 = Arc.PointAt(a0);
            var p2 = Arc.PointAt(a1);
            var middleDirection = Arc.PointAt((a0 + a1) / 2) - Arc.Center;
            var p1 = Arc.Center + middleDirection * (1 / weight);
            nurbs.Points.SetPoint(2 * i, p0, 1);
            nurbs.Points.SetPoint(2 * i + 1, p1, weight);
            nurbs.Points.SetPoint(2 * i + 2, p2, 1);
        }
        // Rhino-style knots (count = points + order - 2): each span boundary doubled.
        var knots = new List<double>();
        for (var i = 0; i <= spans; i++)
        {
            var k = Arc.StartAngle + i * step;
            knots.Add(k);
            knots.Add(k);
        }
        for (var i = 0; i < knots.Count; i++) nurbs.Knots[i] = knots[i];
        return nurbs;
    }

    public override bool Transform(Transform xform)
    {
        var plane = Arc.Plane;
        var scaled = Arc.PointAt(0) - Arc.Center;
        scaled.Transform(xform);
        plane.Transform(xform);
        Arc = new Arc(new Circle(plane, scaled.Length), Arc.AngleDomain);
        return true;
    }

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "arc",
        ["plane"] = JsonGeometry.Write(Arc.Plane),
        ["radius"] = Arc.Radius,
        ["angles"] = JsonGeometry.Write(Arc.AngleDomain)
    };

    internal static ArcCurve ReadJson(JsonObject json) =>
        new(new Arc(new Circle(JsonGeometry.ReadPlane(json["plane"]!), (double)json["radius"]!), JsonGeometry.ReadInterval(json["angles"]!)));
}

public partial struct ControlPoint
{
    public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }

    public Point3d Location { get; set; }
    public double Weight { get; set; }
}

/// <summary>
/// A NURBS curve with Rhino's knot convention: Knots.Count = Points.Count + Order - 2 (the first and last knots
/// of the textbook vector are left out). Evaluated with de Boor's algorithm in homogeneous coordinates.
/// </summary>
public partial class NurbsCurve : Curve
{
    public NurbsCurve(int order, int pointCount) : this(3, false, order, pointCount) { }

    /// <summary>
    /// The dimension and rational arguments are ignored: the curve is always 3-D, and IsRational is
    /// worked out from the weights. RhinoCommon builds a curve of the given dimension and keeps it
    /// rational or not as asked, even when every weight is 1.
    /// </summary>
    public NurbsCurve(int dimension, bool rational, int order, int pointCount)
    {
        Order = order;
        Points = new NurbsCurvePointList(pointCount);
        Knots = new NurbsCurveKnotList(pointCount + order - 2);
        for (var i = 0; i < Knots.Count; i++) Knots[i] = Math.Clamp(i - (order - 2), 0, pointCount - order + 1);
    }

    public int Order { get; }
    public int Degree => Order - 1;
    public NurbsCurvePointList Points { get; }
    public NurbsCurveKnotList Knots { get; }
    public bool IsRational => Points.Any(p => p.Weight != 1.0);

    public override Interval Domain
    {
        get => new(Knots[Order - 2], Knots[Points.Count - 1]);
        set
        {
            var old = Domain;
            for (var i = 0; i < Knots.Count; i++) Knots[i] = value.ParameterAt(old.NormalizedParameterAt(Knots[i]));
        }
    }

    internal static NurbsCurve CreateDegree1(IList<Point3d> points, Interval domain)
    {
        var curve = new NurbsCurve(2, points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            curve.Points.SetPoint(i, points[i], 1);
            curve.Knots[i] = points.Count > 1 ? domain.ParameterAt((double)i / (points.Count - 1)) : domain.T0;
        }
        return curve;
    }

    public override Point3d PointAt(double t)
    {
        var degree = Degree;
        var n = Points.Count;
        // The textbook knot vector: Rhino's knots with the end knots repeated.
        var u = new double[Knots.Count + 2];
        u[0] = Knots[0];
        for (var i = 0; i < Knots.Count; i++) u[i + 1] = Knots[i];
        u[^1] = Knots[Knots.Count - 1];
        t = Math.Clamp(t, u[degree], u[n]);
        var span = degree;
        while (span < n - 1 && t >= u[span + 1]) span++;
        var d = new (double X, double Y, double Z, double W)[degree + 1];
        for (var j = 0; j <= degree; j++)
        {
            var cp = Points[span - degree + j];
            d[j] = (cp.Location.X * cp.Weight, cp.Location.Y * cp.Weight, cp.Location.Z * cp.Weight, cp.Weight);
        }
        for (var r = 1; r <= degree; r++)
        {
            for (var j = degree; j >= r; j--)
            {
                var i = span - degree + j;
                var denominator = u[i + degree - r + 1] - u[i];
                var alpha = denominator == 0 ? 0 : (t - u[i]) / denominator;
                d[j] = ((1 - alpha) * d[j - 1].X + alpha * d[j].X, (1 - alpha) * d[j - 1].Y + alpha * d[j].Y,
                    (1 - alpha) * d[j - 1].Z + alpha * d[j].Z, (1 - alpha) * d[j - 1].W + alpha * d[j].W);
            }
        }
        var result = d[degree];
        return new Point3d(result.X / result.W, result.Y / result.W, result.Z / result.W);
    }

    public override bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null!;
        if (Degree != 1) return false;
        polyline = new Polyline(Points.Select(p => p.Location));
        return true;
    }

    public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();

    public override bool Transform(Transform xform)
    {
        for (var i = 0; i < Points.Count; i++)
        {
            var location = Points[i].Location;
            location.Transform(xform);
            Points.SetPoint(i, location, Points[i].Weight);
        }
        return true;
    }

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "nurbscurve",
        ["order"] = Order,
        ["points"] = JsonGeometry.Write(Points.Select(p => p.Location)),
        ["weights"] = JsonGeometry.Write(Points.Select(p => p.Weight)),
        ["knots"] = JsonGeometry.Write(Knots)
    };

    internal static NurbsCurve ReadJson(JsonObject json)
    {
        var points = JsonGeometry.ReadPoints(json["points"]!);
        var weights = JsonGeometry.ReadDoubles(json["weights"]!);
        var knots = JsonGeometry.ReadDoubles(json["knots"]!);
        var curve = new NurbsCurve((int)json["order"]!, points.Count);
        for (var i = 0; i < points.Count; i++) curve.Points.SetPoint(i, points[i], weights[i]);
        for (var i = 0; i < knots.Count; i++) curve.Knots[i] = knots[i];
        return curve;
    }
}

public partial class NurbsCurvePointList : IEnumerable<ControlPoint>
{
    private readonly ControlPoint[] points;

    internal NurbsCurvePointList(int count)
    {
        points = new ControlPoint[count];
        for (var i = 0; i < count; i++) points[i] = new ControlPoint(Point3d.Origin, 1);
    }

    public int Count => points.Length;
    public ControlPoint this[int index] { get => points[index]; set => points[index] = value; }
    public bool SetPoint(int index, Point3d point, double weight) { points[index] = new ControlPoint(point, weight); return true; }
    public IEnumerator<ControlPoint> GetEnumerator() => ((IEnumerable<ControlPoint>)points).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class NurbsCurveKnotList : IEnumerable<double>
{
    private readonly double[] knots;

    internal NurbsCurveKnotList(int count) { knots = new double[count]; }

    public int Count => knots.Length;
    public double this[int index] { get => knots[index]; set => knots[index] = value; }
    public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)knots).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A chain of curves: segment i covers parameters [i, i + 1].</summary>
public partial class PolyCurve : Curve
{
    private readonly List<Curve> segments = [];

    public int SegmentCount => segments.Count;
    public Curve SegmentCurve(int index) => segments[index];
    /// <summary>
    /// The setter ignores the value, so segment i always covers [i, i + 1]. In RhinoCommon, setting
    /// Domain reparameterizes the polycurve.
    /// </summary>
    public override Interval Domain { get => new(0, segments.Count); set { } }

    public override Point3d PointAt(double t)
    {
        if (segments.Count == 0) return Point3d.Unset;
        t = Math.Clamp(t, 0, segments.Count);
        var i = Math.Min((int)Math.Floor(t), segments.Count - 1);
        var segment = segments[i];
        return segment.PointAt(segment.Domain.ParameterAt(t - i));
    }

    protected override IEnumerable<Point3d> SamplePoints(int segmentsPerCurve)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            for (var j = i == 0 ? 0 : 1; j <= segmentsPerCurve; j++)
            {
                yield return segment.PointAt(segment.Domain.ParameterAt((double)j / segmentsPerCurve));
            }
        }
    }

    public override bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null!;
        var result = new Polyline();
        foreach (var segment in segments)
        {
            if (!segment.TryGetPolyline(out var part)) return false;
            result.AddRange(result.Count == 0 ? part : part.Skip(1));
        }
        polyline = result;
        return result.Count > 1;
    }

    public override bool Transform(Transform xform) => segments.All(s => s.Transform(xform));

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "polycurve",
        ["segments"] = new JsonArray(segments.Select(s => (JsonNode)s.ToJson()).ToArray())
    };

    internal static PolyCurve ReadJson(JsonObject json)
    {
        var curve = new PolyCurve();
        foreach (var node in json["segments"]!.AsArray()) curve.segments.Add((Curve)FromJson(node!.AsObject()));
        return curve;
    }
}
