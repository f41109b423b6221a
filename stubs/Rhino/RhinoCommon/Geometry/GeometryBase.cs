// Stand-in for RhinoCommon's Rhino.Runtime.CommonObject and Rhino.Geometry.GeometryBase, Point, PointCloud and
// InstanceReferenceGeometry. Geometry is stored as plain data; it is written to the stand-in's document files as
// JSON (ToJson / FromJson), and DataCRC is the CRC32 of that JSON.
using System.Text.Json.Nodes;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Runtime;

namespace Rhino.Runtime
{
    public abstract partial class CommonObject : IDisposable
    {
        /// <summary>
        /// This only suppresses finalization, so the object stays usable after Dispose. In
        /// RhinoCommon, Dispose releases the underlying native object, and later use of the
        /// disposed object fails.
        /// </summary>
        public void Dispose() => GC.SuppressFinalize(this);
    }
}

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : CommonObject
    {
        public ArchivableDictionary UserDictionary { get; private set; } = new();

        public abstract ObjectType ObjectType { get; }

        /// <summary>Applies the transform to the geometry in place.</summary>
        public abstract bool Transform(Transform xform);

        public abstract BoundingBox GetBoundingBox(bool accurate);

        public GeometryBase Duplicate()
        {
            var copy = FromJson(ToJson());
            copy.UserDictionary = UserDictionary.Clone();
            return copy;
        }

        /// <summary>CRC32 of the geometry's data, continuing from currentRemainder.</summary>
        public uint DataCRC(uint currentRemainder) =>
            RhinoMath.CRC32(currentRemainder, System.Text.Encoding.UTF8.GetBytes(ToJson().ToJsonString()));

        internal abstract JsonObject ToJson();

        internal static GeometryBase FromJson(JsonObject json)
        {
            return (string?)json["type"] switch
            {
                "point" => new Point(JsonGeometry.ReadPoint(json["location"]!)),
                "pointcloud" => new PointCloud(JsonGeometry.ReadPoints(json["points"]!)),
                "line" => new LineCurve(JsonGeometry.ReadPoint(json["from"]!), JsonGeometry.ReadPoint(json["to"]!)),
                "polyline" => new PolylineCurve(JsonGeometry.ReadPoints(json["points"]!)),
                "arc" => ArcCurve.ReadJson(json),
                "nurbscurve" => NurbsCurve.ReadJson(json),
                "polycurve" => PolyCurve.ReadJson(json),
                "mesh" => Mesh.ReadJson(json),
                "planesurface" => PlaneSurface.ReadJson(json),
                "brep" => Brep.ReadJson(json),
                "extrusion" => Extrusion.ReadJson(json),
                "instancereference" => new InstanceReferenceGeometry(Guid.Parse((string)json["definition"]!), JsonGeometry.ReadTransform(json["xform"]!)),
                var type => throw new NotSupportedException($"Unknown geometry type '{type}'.")
            };
        }
    }

    public partial class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;

        public override bool Transform(Transform xform)
        {
            var location = Location;
            location.Transform(xform);
            Location = location;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new(Location, Location);
        internal override JsonObject ToJson() => new() { ["type"] = "point", ["location"] = JsonGeometry.Write(Location) };
    }

    public partial class PointCloud : GeometryBase
    {
        private readonly List<Point3d> points = [];

        public PointCloud(IEnumerable<Point3d> points) { this.points.AddRange(points); }

        public override ObjectType ObjectType => ObjectType.PointSet;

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

        public override BoundingBox GetBoundingBox(bool accurate) => new(points);
        internal override JsonObject ToJson() => new() { ["type"] = "pointcloud", ["points"] = JsonGeometry.Write(points) };
    }

    /// <summary>The geometry of a block instance: the definition it places and the placement transform.</summary>
    public partial class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        /// <summary>Without the document the definition's objects are unknown; the instance object computes its box.</summary>
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;

        internal override JsonObject ToJson() => new()
        {
            ["type"] = "instancereference",
            ["definition"] = ParentIdefId.ToString(),
            ["xform"] = JsonGeometry.Write(Xform)
        };
    }

    /// <summary>JSON forms of the value types, shared by the geometry classes.</summary>
    internal static class JsonGeometry
    {
        public static JsonArray Write(Point3d p) => [p.X, p.Y, p.Z];
        public static JsonArray Write(Vector3d v) => [v.X, v.Y, v.Z];
        public static JsonArray Write(IEnumerable<Point3d> points) => new(points.Select(p => (JsonNode)Write(p)).ToArray());
        public static JsonArray Write(IEnumerable<double> values) => new(values.Select(v => (JsonNode)v).ToArray());
        public static JsonObject Write(Plane p) => new() { ["origin"] = Write(p.Origin), ["x"] = Write(p.XAxis), ["y"] = Write(p.YAxis) };
        public static JsonArray Write(Interval i) => [i.T0, i.T1];

        public static JsonArray Write(Transform t)
        {
            var values = new double[16];
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) values[r * 4 + c] = t[r, c];
            return Write(values);
        }

        public static Point3d ReadPoint(JsonNode node) => new((double)node[0]!, (double)node[1]!, (double)node[2]!);
        public static Vector3d ReadVector(JsonNode node) => new((double)node[0]!, (double)node[1]!, (double)node[2]!);
        public static List<Point3d> ReadPoints(JsonNode node) => node.AsArray().Select(n => ReadPoint(n!)).ToList();
        public static List<double> ReadDoubles(JsonNode node) => node.AsArray().Select(n => (double)n!).ToList();
        public static Interval ReadInterval(JsonNode node) => new((double)node[0]!, (double)node[1]!);

        public static Plane ReadPlane(JsonNode node) =>
            new() { Origin = ReadPoint(node["origin"]!), XAxis = ReadVector(node["x"]!), YAxis = ReadVector(node["y"]!), ZAxis = Vector3d.CrossProduct(ReadVector(node["x"]!), ReadVector(node["y"]!)) };

        public static Transform ReadTransform(JsonNode node)
        {
            var values = ReadDoubles(node);
            var t = new Transform();
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) t[r, c] = values[r * 4 + c];
            return t;
        }
    }
}
