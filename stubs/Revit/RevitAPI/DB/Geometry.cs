// Stand-in for Revit's API (RevitAPI): geometry objects. Curves carry real maths; solids are bounded by planar
// polygon faces, meshes by triangles, both read from the document file (StandIn/DocumentFile.cs, "geometry"), and their
// volume, areas, centroid, bounding boxes, triangulation, transforms and half-space cuts are computed. Curved faces are
// types only. Written from the add-in's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(objects.Select(o => Transformed(o, transform)));

        internal static GeometryObject Transformed(GeometryObject geometry, Transform transform) => geometry switch
        {
            Curve curve => curve.CreateTransformed(transform),
            Solid solid => SolidUtils.CreateTransformed(solid, transform),
            Mesh mesh => mesh.Transformed(transform),
            Point point => Point.Create(transform.OfPoint(point.Coord)),
            PolyLine polyLine => PolyLine.Create(polyLine.Coordinates.Select(transform.OfPoint).ToList()),
            GeometryInstance instance => instance.Transformed(transform),
            _ => geometry,
        };

        /// <summary>The box around every point of the geometry (instances as placed).</summary>
        internal BoundingBoxXYZ? GetBoundingBox() => Polygon.Box(objects.SelectMany(Points));

        private static IEnumerable<XYZ> Points(GeometryObject geometry) => geometry switch
        {
            Curve curve => curve.Tessellate(),
            Solid solid => solid.PlanarFaces.SelectMany(f => f.Vertices),
            Mesh mesh => mesh.Vertices,
            Point point => new[] { point.Coord },
            PolyLine polyLine => polyLine.Coordinates,
            GeometryInstance instance => instance.GetInstanceGeometry().SelectMany(Points),
            _ => Enumerable.Empty<XYZ>(),
        };

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform, ElementId symbolId)
        {
            SymbolGeometry = symbolGeometry;
            Transform = transform;
            SymbolId = symbolId;
        }

        private GeometryElement SymbolGeometry { get; }
        private ElementId SymbolId { get; }
        public Transform Transform { get; }

        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetSymbolGeometry(Transform transform) => SymbolGeometry.GetTransformed(transform);
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(SymbolId);

        internal GeometryInstance Transformed(Transform transform) => new(SymbolGeometry, transform.Multiply(Transform), SymbolId);
    }

    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId)
        {
            SymbolId = symbolId;
        }

        public ElementId SymbolId { get; }
    }

    public class Point : GeometryObject
    {
        private Point(XYZ coord)
        {
            Coord = coord;
        }

        public XYZ Coord { get; }
        public static Point Create(XYZ coord) => new Point(coord);
    }

    public class Profile : GeometryObject
    {
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> coordinates;

        private PolyLine(IEnumerable<XYZ> coordinates)
        {
            this.coordinates = coordinates.ToList();
        }

        public int NumberOfCoordinates => coordinates.Count;
        internal IList<XYZ> Coordinates => coordinates;
        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);
    }

    /// <summary>
    /// A solid bounded by planar faces (each a polygon whose vertices run counter-clockwise seen from outside). Volume,
    /// area, centroid and bounding box are computed from the faces.
    /// </summary>
    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<PlanarFace> faces)
        {
            foreach (var face in faces)
            {
                Faces.Add(face);
                foreach (var loop in face.EdgeLoops)
                {
                    foreach (var edge in loop)
                    {
                        Edges.Add(edge);
                    }
                }
            }
        }

        public FaceArray Faces { get; } = new();
        public EdgeArray Edges { get; } = new();

        /// <summary>Signed volume from the faces' triangles (divergence theorem).</summary>
        public double Volume => Triangles().Sum(t => t.A.DotProduct(t.B.CrossProduct(t.C))) / 6.0;

        public double SurfaceArea => Faces.Sum(f => f.Area);

        public XYZ ComputeCentroid()
        {
            var volume = 0.0;
            var sum = XYZ.Zero;
            foreach (var (a, b, c) in Triangles())
            {
                var v = a.DotProduct(b.CrossProduct(c)) / 6.0;
                volume += v;
                sum = sum.Add(a.Add(b).Add(c).Multiply(v / 4.0));
            }

            return Math.Abs(volume) < 1e-12 ? XYZ.Zero : sum.Divide(volume);
        }

        public BoundingBoxXYZ GetBoundingBox() => Polygon.Box(Faces.OfType<PlanarFace>().SelectMany(f => f.Vertices)) ?? new BoundingBoxXYZ();

        internal IEnumerable<PlanarFace> PlanarFaces => Faces.OfType<PlanarFace>();

        private IEnumerable<(XYZ A, XYZ B, XYZ C)> Triangles() =>
            PlanarFaces.SelectMany(f => Enumerable.Range(1, Math.Max(0, f.Vertices.Count - 2)).Select(i => (f.Vertices[0], f.Vertices[i], f.Vertices[i + 1])));
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) =>
            new Solid(solid.PlanarFaces.Select(f => f.Transformed(transform)));
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Keeps the part of the solid on the side of the plane its normal points away from: faces are clipped by the
        /// plane and the cut is closed with a face in the plane.
        /// </summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            double Distance(XYZ p) => p.Subtract(plane.Origin).DotProduct(plane.Normal);
            var faces = new List<PlanarFace>();
            var cutPoints = new List<XYZ>();
            foreach (var face in solid.PlanarFaces)
            {
                var kept = new List<XYZ>();
                var vertices = face.Vertices;
                for (var i = 0; i < vertices.Count; i++)
                {
                    var current = vertices[i];
                    var next = vertices[(i + 1) % vertices.Count];
                    double dc = Distance(current), dn = Distance(next);
                    if (dc >= 0)
                    {
                        kept.Add(current);
                    }

                    if ((dc >= 0) != (dn >= 0))
                    {
                        var crossing = current.Add(next.Subtract(current).Multiply(dc / (dc - dn)));
                        kept.Add(crossing);
                        cutPoints.Add(crossing);
                    }
                }

                if (kept.Count >= 3)
                {
                    faces.Add(new PlanarFace(kept, face.MaterialElementId));
                }
            }

            // The cap is the convex hull of the crossing points, so a solid whose cut section is
            // not convex gets a convex cap here, unlike Revit, which closes the cut with the exact
            // section.
            var cap = Polygon.ConvexHullInPlane(cutPoints, plane.Normal.Negate());
            if (cap.Count >= 3)
            {
                faces.Add(new PlanarFace(cap, ElementId.InvalidElementId));
            }

            return new Solid(faces);
        }
    }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> vertices;
        private readonly List<MeshTriangle> triangles;

        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<(int A, int B, int C)> triangles)
        {
            this.vertices = vertices.ToList();
            this.triangles = triangles.Select(t => new MeshTriangle(this.vertices, t.A, t.B, t.C)).ToList();
        }

        public IList<XYZ> Vertices => vertices;
        public int NumTriangles => triangles.Count;
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public MeshTriangle get_Triangle(int index) => triangles[index];

        internal IEnumerable<(int A, int B, int C)> Indices => triangles.Select(t => ((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2)));

        internal Mesh Transformed(Transform transform) =>
            new(vertices.Select(transform.OfPoint), Indices) { MaterialElementId = MaterialElementId };
    }

    public class MeshTriangle
    {
        private readonly IList<XYZ> vertices;
        private readonly int[] indices;

        internal MeshTriangle(IList<XYZ> vertices, int a, int b, int c)
        {
            this.vertices = vertices;
            indices = new[] { a, b, c };
        }

        public XYZ get_Vertex(int index) => vertices[indices[index]];
        public uint get_Index(int index) => (uint)indices[index];
    }

    public abstract class Face : GeometryObject
    {
        /// <summary>
        /// Curved faces have zero area here, since only PlanarFace overrides this, unlike Revit,
        /// which measures every face.
        /// </summary>
        public virtual double Area => 0;
        public EdgeArrayArray EdgeLoops { get; } = new();
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Curved faces triangulate to an empty mesh here; Revit tessellates any face.
        /// </summary>
        public virtual Mesh Triangulate() => new Mesh(Enumerable.Empty<XYZ>(), Enumerable.Empty<(int, int, int)>());
        /// <summary>
        /// The level of detail is ignored here, unlike Revit, where it sets how finely the face is
        /// tessellated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        /// <summary>
        /// Curved faces evaluate to the origin at every UV here, unlike Revit, which evaluates the
        /// real surface.
        /// </summary>
        public virtual XYZ Evaluate(UV params_) => XYZ.Zero;
        /// <summary>
        /// Curved faces get an empty UV box here; Revit gives the face's parameter range.
        /// </summary>
        public virtual BoundingBoxUV GetBoundingBox() => new BoundingBoxUV();
    }

    /// <summary>A planar polygon face. U and V run along the face's first edge and across it, from its first vertex.</summary>
    public class PlanarFace : Face
    {
        internal PlanarFace(IEnumerable<XYZ> vertices, ElementId materialId)
        {
            Vertices = vertices.ToList();
            MaterialElementId = materialId;
            var normal = XYZ.Zero;
            for (var i = 0; i < Vertices.Count; i++)
            {
                normal = normal.Add(Vertices[i].CrossProduct(Vertices[(i + 1) % Vertices.Count]));
            }

            AreaValue = normal.GetLength() / 2;
            FaceNormal = normal.GetLength() < 1e-12 ? XYZ.BasisZ : normal.Normalize();
            Origin = Vertices.Count > 0 ? Vertices[0] : XYZ.Zero;
            XVector = Vertices.Count > 1 && Vertices[1].DistanceTo(Origin) > 1e-12 ? Vertices[1].Subtract(Origin).Normalize() : XYZ.BasisX;
            YVector = FaceNormal.CrossProduct(XVector);
            var loop = new EdgeArray();
            for (var i = 0; i < Vertices.Count; i++)
            {
                var next = Vertices[(i + 1) % Vertices.Count];
                if (Vertices[i].DistanceTo(next) >= 1.0 / 256.0)
                {
                    loop.Add(new Edge(Line.CreateBound(Vertices[i], next)));
                }
            }

            EdgeLoops.Add(loop);
        }

        internal IList<XYZ> Vertices { get; }
        private double AreaValue { get; }
        public override double Area => AreaValue;
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        public override Mesh Triangulate() =>
            new(Vertices, Enumerable.Range(1, Math.Max(0, Vertices.Count - 2)).Select(i => (0, i, i + 1))) { MaterialElementId = MaterialElementId };

        public override XYZ Evaluate(UV params_) => Origin.Add(XVector.Multiply(params_.U)).Add(YVector.Multiply(params_.V));

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = Vertices.Select(p => p.Subtract(Origin)).Select(d => (U: d.DotProduct(XVector), V: d.DotProduct(YVector))).ToList();
            return uv.Count == 0 ? new BoundingBoxUV() : new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        internal PlanarFace Transformed(Transform transform) => new(Vertices.Select(transform.OfPoint), MaterialElementId);
    }

    public class CylindricalFace : Face
    {
        /// <summary>
        /// A fixed default axis here, as for ConicalFace and RevolvedFace below; Revit gives the
        /// face's actual axis.
        /// </summary>
        public XYZ Axis { get; internal set; } = XYZ.BasisZ;
    }

    public class ConicalFace : Face
    {
        public XYZ Axis { get; internal set; } = XYZ.BasisZ;
    }

    public class RevolvedFace : Face
    {
        public XYZ Axis { get; internal set; } = XYZ.BasisZ;
    }

    public class RuledFace : Face
    {
    }

    /// <summary>Point-set helpers of the stand-in's geometry.</summary>
    internal static class Polygon
    {
        internal static BoundingBoxXYZ? Box(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            return list.Count == 0
                ? null
                : new BoundingBoxXYZ
                {
                    Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                    Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
                };
        }

        /// <summary>The convex hull of points lying in one plane, counter-clockwise about <paramref name="normal"/>.</summary>
        internal static List<XYZ> ConvexHullInPlane(IList<XYZ> points, XYZ normal)
        {
            var distinct = new List<XYZ>();
            foreach (var point in points)
            {
                if (!distinct.Any(p => p.DistanceTo(point) < 1e-9))
                {
                    distinct.Add(point);
                }
            }

            if (distinct.Count < 3)
            {
                return distinct;
            }

            var center = distinct.Aggregate(XYZ.Zero, (a, p) => a.Add(p)).Divide(distinct.Count);
            var x = distinct[0].Subtract(center).Normalize();
            var y = normal.Normalize().CrossProduct(x);
            return distinct.OrderBy(p => Math.Atan2(p.Subtract(center).DotProduct(y), p.Subtract(center).DotProduct(x))).ToList();
        }
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;

        internal Edge(Curve curve)
        {
            this.curve = curve;
        }

        public double ApproximateLength => curve.ApproximateLength;
        public Curve AsCurve() => curve;
        public IList<XYZ> Tessellate() => curve.Tessellate();
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> faces = new();

        internal void Add(Face face) => faces.Add(face);

        public int Size => faces.Count;
        public bool IsEmpty => faces.Count == 0;
        public IEnumerator<Face> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> edges = new();

        internal void Add(Edge edge) => edges.Add(edge);

        public int Size => edges.Count;
        public bool IsEmpty => edges.Count == 0;
        public IEnumerator<Edge> GetEnumerator() => edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> loops = new();

        internal void Add(EdgeArray loop) => loops.Add(loop);

        public IEnumerator<EdgeArray> GetEnumerator() => loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum SetComparisonResult
    {
        Disjoint = 4,
        Overlap = 8,
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point)
        {
            XYZPoint = point;
        }

        public XYZ XYZPoint { get; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> results = new();

        internal void Append(IntersectionResult result) => results.Add(result);
        public int Size => results.Count;
        public bool IsEmpty => results.Count == 0;
        public IntersectionResult this[int index] => results[index];
        public IEnumerator<IntersectionResult> GetEnumerator() => results.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A curve over the parameter range [start, end]; subclasses give the point at a raw parameter.</summary>
    public abstract class Curve : GeometryObject
    {
        protected Curve(double startParameter, double endParameter, bool isBound)
        {
            StartParameter = startParameter;
            EndParameter = endParameter;
            IsBound = isBound;
        }

        private double StartParameter { get; }
        private double EndParameter { get; }
        public bool IsBound { get; private set; }

        /// <summary>
        /// Exact for Line and Arc, which override ApproximateLength, but ellipses and splines get
        /// their 16-segment tessellation length here, where Revit gives the exact length.
        /// </summary>
        public double Length => ApproximateLength;

        public virtual double ApproximateLength
        {
            get
            {
                var points = Tessellate();
                var length = 0.0;
                for (var i = 1; i < points.Count; i++)
                {
                    length += points[i].DistanceTo(points[i - 1]);
                }

                return length;
            }
        }

        public double GetEndParameter(int index) => index == 0 ? StartParameter : EndParameter;

        public XYZ GetEndPoint(int index) => PointAt(GetEndParameter(index));

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(Raw(parameter, normalized));

        /// <summary>Point (Origin), first derivative (BasisX) and second derivative (BasisY) at a parameter.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            // Derivatives here are central finite differences with step 1e-6 in the raw parameter,
            // approximating the exact derivatives Revit computes; splines evaluated as polylines
            // get a second derivative of zero between their points.
            var t = Raw(parameter, normalized);
            const double h = 1e-6;
            var before = PointAt(t - h);
            var at = PointAt(t);
            var after = PointAt(t + h);
            var first = after.Subtract(before).Divide(2 * h);
            var second = after.Subtract(at.Multiply(2)).Add(before).Divide(h * h);
            var result = Transform.Identity;
            result.Origin = at;
            result.BasisX = first;
            result.BasisY = second;
            result.BasisZ = first.CrossProduct(second);
            return result;
        }

        public virtual IList<XYZ> Tessellate()
        {
            // Always 17 evenly spaced points (16 segments) in this stub, whereas Revit adapts the
            // number of points to the curve's shape.
            const int segments = 16;
            return Enumerable.Range(0, segments + 1).Select(i => PointAt(StartParameter + (EndParameter - StartParameter) * i / segments)).ToList();
        }

        public abstract Curve CreateTransformed(Transform transform);

        public void MakeUnbound() => IsBound = false;

        public Curve Clone() => CreateTransformed(Transform.Identity);

        /// <summary>A copy moved sideways by <paramref name="offsetDist"/> in the plane normal to <paramref name="referenceVector"/>.</summary>
        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            // The whole curve is moved by one vector taken at its midpoint, so an arc keeps its
            // radius here; Revit offsets an arc to a concentric arc of changed radius.
            var tangent = ComputeDerivatives(0.5, true).BasisX.Normalize();
            var side = referenceVector.CrossProduct(tangent).Normalize();
            return CreateTransformed(Transform.CreateTranslation(side.Multiply(offsetDist)));
        }

        /// <summary>Intersects the tessellations of both curves.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            // Hits are searched between tessellation segments, so curved curves give approximate
            // points. Parallel segments are skipped, so coincident curves come back Disjoint here,
            // where Revit reports them as overlapping or equal.
            resultArray = new IntersectionResultArray();
            var a = Tessellate();
            var b = curve.Tessellate();
            for (var i = 1; i < a.Count; i++)
            {
                for (var j = 1; j < b.Count; j++)
                {
                    if (SegmentIntersection(a[i - 1], a[i], b[j - 1], b[j]) is { } point)
                    {
                        resultArray.Append(new IntersectionResult(point));
                    }
                }
            }

            return resultArray.IsEmpty ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        private static XYZ? SegmentIntersection(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            var d1 = p2.Subtract(p1);
            var d2 = q2.Subtract(q1);
            var r = p1.Subtract(q1);
            var a = d1.DotProduct(d1);
            var e = d2.DotProduct(d2);
            var b = d1.DotProduct(d2);
            var c = d1.DotProduct(r);
            var f = d2.DotProduct(r);
            var denominator = a * e - b * b;
            if (Math.Abs(denominator) < 1e-12)
            {
                return null;
            }

            var s = Math.Clamp((b * f - c * e) / denominator, 0, 1);
            var t = Math.Clamp((a * f - b * c) / denominator, 0, 1);
            var onFirst = p1.Add(d1.Multiply(s));
            var onSecond = q1.Add(d2.Multiply(t));
            return onFirst.DistanceTo(onSecond) < 1e-9 ? onFirst : null;
        }

        private double Raw(double parameter, bool normalized) =>
            normalized ? StartParameter + (EndParameter - StartParameter) * parameter : parameter;

        internal abstract XYZ PointAt(double parameter);
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double length, bool isBound)
            : base(0, length, isBound)
        {
            Origin = origin;
            Direction = direction;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        public override double ApproximateLength => GetEndParameter(1);

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var length = endpoint1.DistanceTo(endpoint2);
            if (length < 1.0 / 256.0)
            {
                throw new Exceptions.ArgumentsInconsistentException("The curve is too short.");
            }

            return new Line(endpoint1, endpoint2.Subtract(endpoint1).Normalize(), length, true);
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public override Curve CreateTransformed(Transform transform) =>
            new Line(transform.OfPoint(Origin), transform.OfVector(Direction).Normalize(), transform.OfVector(Direction.Multiply(GetEndParameter(1))).GetLength(), IsBound);

        internal override XYZ PointAt(double parameter) => Origin.Add(Direction.Multiply(parameter));
    }

    /// <summary>A circular arc: Center + Radius·(cos t·XDirection + sin t·YDirection).</summary>
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double start, double end)
            : base(start, end, true)
        {
            Center = center;
            Radius = radius;
            XDirection = xDirection;
            YDirection = yDirection;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public override double ApproximateLength => Radius * (GetEndParameter(1) - GetEndParameter(0));

        /// <summary>The arc from <paramref name="end0"/> to <paramref name="end1"/> through <paramref name="pointOnArc"/>.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = pointOnArc.Subtract(end0);
            var b = end1.Subtract(end0);
            var normal = a.CrossProduct(b);
            if (normal.GetLength() < 1e-12)
            {
                throw new Exceptions.ArgumentsInconsistentException("The points are collinear.");
            }

            // Circumcentre of the triangle end0, pointOnArc, end1.
            var toCenter = b.CrossProduct(normal).Multiply(a.DotProduct(a)).Add(normal.CrossProduct(a).Multiply(b.DotProduct(b)))
                .Divide(2 * normal.DotProduct(normal));
            var center = end0.Add(toCenter);
            var radius = toCenter.GetLength();
            var xDirection = end0.Subtract(center).Normalize();
            var yDirection = normal.Normalize().CrossProduct(xDirection);
            double Angle(XYZ p)
            {
                var v = p.Subtract(center);
                var angle = Math.Atan2(v.DotProduct(yDirection), v.DotProduct(xDirection));
                return angle < 0 ? angle + 2 * Math.PI : angle;
            }

            return new Arc(center, radius, xDirection, yDirection, 0, Angle(end1));
        }

        public override Curve CreateTransformed(Transform transform)
        {
            var x = transform.OfVector(XDirection);
            return new Arc(transform.OfPoint(Center), Radius * x.GetLength(), x.Normalize(), transform.OfVector(YDirection).Normalize(), GetEndParameter(0), GetEndParameter(1));
        }

        internal override XYZ PointAt(double parameter) =>
            Center.Add(XDirection.Multiply(Radius * Math.Cos(parameter))).Add(YDirection.Multiply(Radius * Math.Sin(parameter)));
    }

    public class Ellipse : Curve
    {
        private Ellipse(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection, double start, double end)
            : base(start, end, true)
        {
            Center = center;
            RadiusX = radiusX;
            RadiusY = radiusY;
            XDirection = xDirection;
            YDirection = yDirection;
        }

        public XYZ Center { get; }
        public double RadiusX { get; }
        public double RadiusY { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public override Curve CreateTransformed(Transform transform) =>
            new Ellipse(transform.OfPoint(Center), RadiusX * transform.Scale, RadiusY * transform.Scale, transform.OfVector(XDirection).Normalize(),
                transform.OfVector(YDirection).Normalize(), GetEndParameter(0), GetEndParameter(1));

        internal override XYZ PointAt(double parameter) =>
            Center.Add(XDirection.Multiply(RadiusX * Math.Cos(parameter))).Add(YDirection.Multiply(RadiusY * Math.Sin(parameter)));
    }

    /// <summary>A spline through its points, evaluated as a polyline over [0, 1].</summary>
    public class HermiteSpline : Curve
    {
        internal HermiteSpline(IList<XYZ> controlPoints)
            : base(0, 1, true)
        {
            ControlPoints = controlPoints.ToList();
        }

        internal IList<XYZ> ControlPoints { get; }

        public override Curve CreateTransformed(Transform transform) => new HermiteSpline(ControlPoints.Select(transform.OfPoint).ToList());

        internal override XYZ PointAt(double parameter) => Polyline.At(ControlPoints, parameter);
    }

    /// <summary>A NURBS curve. The stand-in evaluates it through its control polygon over [0, 1].</summary>
    public class NurbSpline : Curve
    {
        internal NurbSpline(IList<XYZ> controlPoints, IList<double> weights, IList<double> knots, int degree, bool rational)
            : base(0, 1, true)
        {
            CtrlPoints = controlPoints.ToList();
            Weights = new DoubleArray(weights);
            Knots = new DoubleArray(knots);
            Degree = degree;
            isRational = rational;
        }

        public IList<XYZ> CtrlPoints { get; }
        public DoubleArray Weights { get; }
        public DoubleArray Knots { get; }
        public int Degree { get; }
        public bool isRational { get; }

        /// <summary>
        /// Weights are all 1 and the knot list is empty here, unlike Revit, which builds a real
        /// knot vector for the converted spline.
        /// </summary>
        public static Curve CreateCurve(HermiteSpline hermiteSpline) =>
            new NurbSpline(hermiteSpline.ControlPoints, hermiteSpline.ControlPoints.Select(_ => 1.0).ToList(), new List<double>(), 3, false);

        public override Curve CreateTransformed(Transform transform) =>
            new NurbSpline(CtrlPoints.Select(transform.OfPoint).ToList(), Weights.ToList(), Knots.ToList(), Degree, isRational);

        internal override XYZ PointAt(double parameter) => Polyline.At(CtrlPoints, parameter);
    }

    internal static class Polyline
    {
        internal static XYZ At(IList<XYZ> points, double parameter)
        {
            if (points.Count == 1)
            {
                return points[0];
            }

            var position = Math.Clamp(parameter, 0, 1) * (points.Count - 1);
            var index = Math.Min((int)position, points.Count - 2);
            return points[index].Add(points[index + 1].Subtract(points[index]).Multiply(position - index));
        }
    }

    public class DoubleArray : IEnumerable<double>
    {
        private readonly List<double> values;

        internal DoubleArray(IEnumerable<double> values)
        {
            this.values = values.ToList();
        }

        public int Size => values.Count;
        public double this[int index] => values[index];
        public IEnumerator<double> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();

        public void Append(Curve curve) => curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();

        public bool IsEmpty => curves.Count == 0;
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> arrays = new();

        public int Size => arrays.Count;
        public CurveArray this[int index] => arrays[index];
        public IEnumerator<CurveArray> GetEnumerator() => arrays.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> curves = new();

        public IEnumerator<ModelCurve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
