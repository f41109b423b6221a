// Stand-in for RhinoCommon's surfaces and solids (Surface, PlaneSurface, Brep, BrepFace, Extrusion): planar faces
// (rectangles, or polygons in a plane) with real evaluation, closest points, meshing and cylinder detection.
using System.Text.Json.Nodes;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class Surface : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Surface;

    public abstract Interval Domain(int direction);
    public abstract Point3d PointAt(double u, double v);

    public virtual Vector3d NormalAt(double u, double v)
    {
        var du = Math.Max(Domain(0).Length * 1e-6, 1e-9);
        var dv = Math.Max(Domain(1).Length * 1e-6, 1e-9);
        var normal = Vector3d.CrossProduct(PointAt(u + du, v) - PointAt(u - du, v), PointAt(u, v + dv) - PointAt(u, v - dv));
        normal.Unitize();
        return normal;
    }

    /// <summary>Parameters of the surface point nearest to testPoint (a grid search refined by halving).</summary>
    public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        Interval du = Domain(0), dv = Domain(1);
        double bestU = du.Mid, bestV = dv.Mid, stepU = du.Length / 2, stepV = dv.Length / 2;
        for (var iteration = 0; iteration < 40; iteration++)
        {
            var best = PointAt(bestU, bestV).DistanceTo(testPoint);
            double nextU = bestU, nextV = bestV;
            for (var i = -1; i <= 1; i++)
            for (var j = -1; j <= 1; j++)
            {
                var cu = Math.Clamp(bestU + i * stepU, du.Min, du.Max);
                var cv = Math.Clamp(bestV + j * stepV, dv.Min, dv.Max);
                var d = PointAt(cu, cv).DistanceTo(testPoint);
                if (d < best) { best = d; nextU = cu; nextV = cv; }
            }
            bestU = nextU; bestV = nextV; stepU /= 2; stepV /= 2;
        }
        u = bestU;
        v = bestV;
        return true;
    }

    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
    public abstract bool TryGetPlane(out Plane plane, double tolerance);

    public virtual bool TryGetCylinder(out Cylinder cylinder)
    {
        cylinder = default;
        return false;
    }

    /// <summary>The frame at (u, v): origin on the surface, x along u, normal as NormalAt.</summary>
    public bool FrameAt(double u, double v, out Plane frame)
    {
        var du = Math.Max(Domain(0).Length * 1e-6, 1e-9);
        var origin = PointAt(u, v);
        var xAxis = PointAt(u + du, v) - PointAt(u - du, v);
        var normal = NormalAt(u, v);
        frame = new Plane(origin, xAxis, Vector3d.CrossProduct(normal, xAxis));
        return frame.IsValid;
    }

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        // accurate is ignored: the box bounds only a 9 by 9 grid of sample points, so a curved
        // surface can bulge past it between samples, whereas RhinoCommon's box encloses the whole
        // surface.
        var box = BoundingBox.Empty;
        const int n = 8;
        for (var i = 0; i <= n; i++)
        for (var j = 0; j <= n; j++)
            box.Union(PointAt(Domain(0).ParameterAt((double)i / n), Domain(1).ParameterAt((double)j / n)));
        return box;
    }

    /// <summary>A grid mesh over the surface's domain (one quad when planar).</summary>
    internal virtual Mesh ToMesh(MeshingParameters parameters)
    {
        var mesh = new Mesh();
        var n = TryGetPlane(out _) ? 1 : Math.Max(2, parameters.GridMinCount);
        for (var i = 0; i <= n; i++)
        for (var j = 0; j <= n; j++)
            mesh.Vertices.Add(PointAt(Domain(0).ParameterAt((double)i / n), Domain(1).ParameterAt((double)j / n)));
        for (var i = 0; i < n; i++)
        for (var j = 0; j < n; j++)
            mesh.Faces.AddFace(i * (n + 1) + j, (i + 1) * (n + 1) + j, (i + 1) * (n + 1) + j + 1, i * (n + 1) + j + 1);
        return mesh;
    }
}

/// <summary>A rectangle of a plane: parameters are plane coordinates within the two extents.</summary>
public partial class PlaneSurface : Surface
{
    public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
    {
        Plane = plane;
        XExtents = xExtents;
        YExtents = yExtents;
    }

    public Plane Plane { get; private set; }
    public Interval XExtents { get; private set; }
    public Interval YExtents { get; private set; }

    public override Interval Domain(int direction) => direction == 0 ? XExtents : YExtents;
    public override Point3d PointAt(double u, double v) => Plane.PointAt(u, v);
    public override Vector3d NormalAt(double u, double v) => Plane.ZAxis;

    public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        Plane.ClosestParameter(testPoint, out u, out v);
        u = Math.Clamp(u, XExtents.Min, XExtents.Max);
        v = Math.Clamp(v, YExtents.Min, YExtents.Max);
        return true;
    }

    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = new Plane(PointAt(XExtents.Mid, YExtents.Mid), Plane.XAxis, Plane.YAxis);
        return true;
    }

    public override bool Transform(Transform xform)
    {
        var corner = Plane.PointAt(XExtents.T0, YExtents.T0);
        var xEnd = Plane.PointAt(XExtents.T1, YExtents.T0);
        var yEnd = Plane.PointAt(XExtents.T0, YExtents.T1);
        corner.Transform(xform); xEnd.Transform(xform); yEnd.Transform(xform);
        Plane = new Plane(corner, xEnd - corner, yEnd - corner);
        XExtents = new Interval(0, corner.DistanceTo(xEnd));
        YExtents = new Interval(0, corner.DistanceTo(yEnd));
        return true;
    }

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "planesurface",
        ["plane"] = JsonGeometry.Write(Plane),
        ["x"] = JsonGeometry.Write(XExtents),
        ["y"] = JsonGeometry.Write(YExtents)
    };

    internal static PlaneSurface ReadJson(JsonObject json) =>
        new(JsonGeometry.ReadPlane(json["plane"]!), JsonGeometry.ReadInterval(json["x"]!), JsonGeometry.ReadInterval(json["y"]!));
}

/// <summary>A face of a brep: its underlying surface, optionally trimmed to a polygon (an outer loop in the surface's plane).</summary>
public partial class BrepFace : Surface
{
    internal BrepFace(Surface surface, Polyline? outerLoop)
    {
        Surface = surface;
        OuterLoop = outerLoop;
    }

    internal Surface Surface { get; private set; }
    internal Polyline? OuterLoop { get; private set; }

    public Surface UnderlyingSurface() => Surface;
    /// <summary>True when the face's normal is opposite to its surface's.</summary>
    public bool OrientationIsReversed { get; internal set; }

    /// <summary>The width and height of the face's domain rectangle (lengths for a plane surface).</summary>
    public bool GetSurfaceSize(out double width, out double height)
    {
        width = PointAt(Domain(0).T0, Domain(1).T0).DistanceTo(PointAt(Domain(0).T1, Domain(1).T0));
        height = PointAt(Domain(0).T0, Domain(1).T0).DistanceTo(PointAt(Domain(0).T0, Domain(1).T1));
        return true;
    }
    public override Interval Domain(int direction) => Surface.Domain(direction);
    public override Point3d PointAt(double u, double v) => Surface.PointAt(u, v);
    public override Vector3d NormalAt(double u, double v) => OrientationIsReversed ? -Surface.NormalAt(u, v) : Surface.NormalAt(u, v);
    public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => Surface.ClosestPoint(testPoint, out u, out v);
    public override bool TryGetPlane(out Plane plane, double tolerance) => Surface.TryGetPlane(out plane, tolerance);
    public override bool TryGetCylinder(out Cylinder cylinder) => Surface.TryGetCylinder(out cylinder);

    public override bool Transform(Transform xform)
    {
        Surface.Transform(xform);
        if (OuterLoop is not null)
        {
            for (var i = 0; i < OuterLoop.Count; i++)
            {
                var p = OuterLoop[i];
                p.Transform(xform);
                OuterLoop[i] = p;
            }
        }
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => OuterLoop is null ? Surface.GetBoundingBox(accurate) : new BoundingBox(OuterLoop);

    /// <summary>A trimmed planar face is ear-clipped; an untrimmed face is meshed as its surface.</summary>
    internal override Mesh ToMesh(MeshingParameters parameters)
    {
        if (OuterLoop is null || !Surface.TryGetPlane(out var plane)) return Surface.ToMesh(parameters);
        var mesh = new Mesh();
        var loop = OuterLoop.IsClosed ? OuterLoop.Take(OuterLoop.Count - 1).ToList() : OuterLoop.ToList();
        mesh.Vertices.AddVertices(loop);
        var flat = loop.Select(p => { plane.ClosestParameter(p, out var x, out var y); return (x, y); }).ToList();
        var order = Enumerable.Range(0, loop.Count).ToList();
        double Cross((double x, double y) a, (double x, double y) b, (double x, double y) c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        var area = 0.0;
        for (var i = 0; i < flat.Count; i++) area += Cross((0, 0), flat[i], flat[(i + 1) % flat.Count]);
        if (area < 0) order.Reverse();
        var guard = 0;
        while (order.Count > 3 && guard++ < 10000)
        {
            var clipped = false;
            for (var i = 0; i < order.Count; i++)
            {
                int a = order[(i + order.Count - 1) % order.Count], b = order[i], c = order[(i + 1) % order.Count];
                if (Cross(flat[a], flat[b], flat[c]) <= 0) continue;
                var inside = order.Any(k => k != a && k != b && k != c
                    && Cross(flat[a], flat[b], flat[k]) >= 0 && Cross(flat[b], flat[c], flat[k]) >= 0 && Cross(flat[c], flat[a], flat[k]) >= 0);
                if (inside) continue;
                mesh.Faces.AddFace(area < 0 ? c : a, b, area < 0 ? a : c);
                order.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (order.Count == 3) mesh.Faces.AddFace(area < 0 ? order[2] : order[0], order[1], area < 0 ? order[0] : order[2]);
        return mesh;
    }

    internal override JsonObject ToJson()
    {
        var json = new JsonObject { ["surface"] = Surface.ToJson(), ["reversed"] = OrientationIsReversed };
        if (OuterLoop is not null) json["loop"] = JsonGeometry.Write(OuterLoop);
        return json;
    }
}

public partial class BrepFaceList : IEnumerable<BrepFace>
{
    internal readonly List<BrepFace> Items = [];

    public int Count => Items.Count;
    public BrepFace this[int index] => Items[index];
    public IEnumerator<BrepFace> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Brep : GeometryBase
{
    public BrepFaceList Faces { get; } = new();
    public override ObjectType ObjectType => ObjectType.Brep;
    /// <summary>
    /// A stored flag that only CreateFromBox, capped extrusions and ReadJson set; RhinoCommon
    /// derives IsSolid from the brep's topology.
    /// </summary>
    public bool IsSolid { get; internal set; }

    /// <summary>The six faces of a box, normals pointing out.</summary>
    public static Brep? CreateFromBox(BoundingBox box)
    {
        if (!box.IsValid) return null;
        var c = box.GetCorners();
        var brep = new Brep { IsSolid = true };
        foreach (var quad in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
        {
            brep.AddPlanarFace(new Polyline { c[quad.Item1], c[quad.Item2], c[quad.Item3], c[quad.Item4], c[quad.Item1] });
        }
        return brep;
    }

    public static Brep CreateFromSurface(Surface surface)
    {
        var brep = new Brep();
        brep.Faces.Items.Add(new BrepFace((Surface)surface.Duplicate(), null));
        return brep;
    }

    /// <summary>Breps, surfaces and extrusions as breps (copies); null for anything else (meshes, curves, points).</summary>
    public static Brep? TryConvertBrep(GeometryBase geometry) => geometry switch
    {
        Brep brep => brep.DuplicateBrep(),
        BrepFace face => CreateFromSurface(face.UnderlyingSurface()),
        Extrusion extrusion => extrusion.ToBrep(),
        Surface surface => CreateFromSurface(surface),
        _ => null
    };

    /// <summary>A face bounded by a closed planar polygon.</summary>
    internal void AddPlanarFace(Polyline loop)
    {
        var a = loop[0];
        var b = loop.Skip(1).OrderByDescending(p => p.DistanceTo(a)).First();
        var normal = Vector3d.Zero;
        for (var i = 0; i < loop.Count - 1; i++) normal += Vector3d.CrossProduct((Vector3d)loop[i], (Vector3d)loop[i + 1]);
        var plane = new Plane(a, b - a, Vector3d.CrossProduct(normal, b - a));
        var flat = loop.Select(p => { plane.ClosestParameter(p, out var x, out var y); return (x, y); }).ToList();
        var surface = new PlaneSurface(plane, new Interval(flat.Min(p => p.x), flat.Max(p => p.x)), new Interval(flat.Min(p => p.y), flat.Max(p => p.y)));
        var rectangular = loop.Count == 5 && flat.All(p => (Math.Abs(p.x - surface.XExtents.Min) < 1e-9 || Math.Abs(p.x - surface.XExtents.Max) < 1e-9)
                                                       && (Math.Abs(p.y - surface.YExtents.Min) < 1e-9 || Math.Abs(p.y - surface.YExtents.Max) < 1e-9));
        Faces.Items.Add(new BrepFace(surface, rectangular ? null : loop.Duplicate()));
    }

    public Brep DuplicateBrep() => (Brep)Duplicate();

    /// <summary>Reverses every face's orientation.</summary>
    public void Flip()
    {
        foreach (var face in Faces)
        {
            face.OrientationIsReversed = !face.OrientationIsReversed;
            face.OuterLoop?.Reverse();
        }
    }

    public override bool Transform(Transform xform) => Faces.All(f => f.Transform(xform));

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var face in Faces) box.Union(face.GetBoundingBox(accurate));
        return box;
    }

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "brep",
        ["solid"] = IsSolid,
        ["faces"] = new JsonArray(Faces.Select(f => (JsonNode)f.ToJson()).ToArray())
    };

    internal static Brep ReadJson(JsonObject json)
    {
        var brep = new Brep { IsSolid = (bool?)json["solid"] ?? false };
        foreach (var node in json["faces"]!.AsArray())
        {
            var loop = node!["loop"] is { } l ? new Polyline(JsonGeometry.ReadPoints(l)) : null;
            brep.Faces.Items.Add(new BrepFace((Surface)FromJson(node["surface"]!.AsObject()), loop) { OrientationIsReversed = (bool?)node["reversed"] ?? false });
        }
        return brep;
    }
}

/// <summary>A planar profile curve swept along its plane's normal by a height.</summary>
public partial class Extrusion : Surface
{
    private Curve profile = null!;
    private double height;
    private bool capped;

    public override ObjectType ObjectType => ObjectType.Extrusion;
    private Vector3d Direction { get { profile.TryGetPlane(out var plane); return plane.ZAxis * height; } }

    public override Interval Domain(int direction) => direction == 0 ? profile.Domain : new Interval(0, height);
    public override Point3d PointAt(double u, double v) => profile.PointAt(u) + Direction * (height == 0 ? 0 : v / height);
    public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Plane.Unset; return false; }

    /// <summary>A circular profile gives a finite cylinder from the profile plane to the height.</summary>
    public override bool TryGetCylinder(out Cylinder cylinder)
    {
        cylinder = default;
        if (!profile.IsCircle() || !profile.TryGetArc(out var arc)) return false;
        var basePlane = arc.Plane;
        if (Direction * basePlane.ZAxis < 0) basePlane = new Plane(basePlane.Origin, basePlane.XAxis, -basePlane.YAxis);
        cylinder = new Cylinder(new Circle(basePlane, arc.Radius), height);
        return true;
    }

    /// <summary>Side faces from the profile's polyline form (one face per segment) and, when capped, the two caps.</summary>
    public Brep ToBrep() => ToBrep(false);

    /// <summary>
    /// splitKinkyFaces is ignored, and every side face is a flat PlaneSurface from a polyline
    /// approximation of the profile, so a circular profile gives faceted sides whose TryGetCylinder
    /// fails; RhinoCommon's ToBrep builds the exact side surface.
    /// </summary>
    public Brep ToBrep(bool splitKinkyFaces)
    {
        var brep = new Brep { IsSolid = capped };
        var polyline = profile.ToPolyline(0.001, 5 * Math.PI / 180, 0, 0).ToPolyline();
        var up = Direction;
        for (var i = 0; i < polyline.Count - 1; i++)
        {
            brep.AddPlanarFace(new Polyline { polyline[i], polyline[i + 1], polyline[i + 1] + up, polyline[i] + up, polyline[i] });
        }
        if (capped)
        {
            var bottom = new Polyline(polyline);
            bottom.Reverse();
            brep.AddPlanarFace(bottom);
            brep.AddPlanarFace(new Polyline(polyline.Select(p => p + up)));
        }
        return brep;
    }

    public override bool Transform(Transform xform)
    {
        var top = profile.PointAtStart + Direction;
        profile.Transform(xform);
        top.Transform(xform);
        height = Math.Abs((top - profile.PointAtStart) * (profile.TryGetPlane(out var plane) ? plane.ZAxis : Vector3d.ZAxis));
        return true;
    }

    internal override Mesh ToMesh(MeshingParameters parameters)
    {
        var mesh = new Mesh();
        mesh.Append(Mesh.CreateFromBrep(ToBrep(), parameters) ?? []);
        return mesh;
    }

    internal override JsonObject ToJson() => new() { ["type"] = "extrusion", ["profile"] = profile.ToJson(), ["height"] = height, ["cap"] = capped };

    internal static Extrusion ReadJson(JsonObject json) =>
        new() { profile = (Curve)FromJson(json["profile"]!.AsObject()), height = (double)json["height"]!, capped = (bool)json["cap"]! };
}
