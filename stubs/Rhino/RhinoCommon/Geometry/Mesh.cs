// Stand-in for RhinoCommon's Rhino.Geometry.Mesh (vertex, face and normal lists, append, compact, meshing of breps,
// closest point) and MeshingParameters. Vertices are kept in double precision.
using System.Text.Json.Nodes;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public partial struct MeshFace : IEquatable<MeshFace>
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public readonly bool IsTriangle => C == D;
    public readonly bool IsQuad => C != D;

    public readonly bool Equals(MeshFace other) => A == other.A && B == other.B && C == other.C && D == other.D;
    public override readonly bool Equals(object? obj) => obj is MeshFace f && Equals(f);
    public override readonly int GetHashCode() => HashCode.Combine(A, B, C, D);
}

public partial class MeshPoint
{
    public int FaceIndex { get; internal set; }
}

public partial class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList();
        Faces = new MeshFaceList();
        Normals = new MeshVertexNormalList(this);
        FaceNormals = new MeshFaceNormalList(this);
    }

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshFaceNormalList FaceNormals { get; }
    public override ObjectType ObjectType => ObjectType.Mesh;

    public void Append(Mesh other)
    {
        var offset = Vertices.Count;
        Vertices.AddVertices(other.Vertices.Points);
        foreach (var f in other.Faces) Faces.AddFace(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
        Normals.Clear();
        FaceNormals.Clear();
    }

    public void Append(IEnumerable<Mesh> meshes)
    {
        foreach (var mesh in meshes) Append(mesh);
    }

    /// <summary>Removes vertices that no face uses (and invalid faces), renumbering the faces.</summary>
    public bool Compact()
    {
        var used = new int[Vertices.Count];
        Array.Fill(used, -1);
        var points = new List<Point3d>();
        var faces = new List<MeshFace>();
        foreach (var f in Faces)
        {
            if (new[] { f.A, f.B, f.C, f.D }.Any(i => i < 0 || i >= Vertices.Count)) continue;
            int Map(int i)
            {
                if (used[i] < 0) { used[i] = points.Count; points.Add(Vertices.Points[i]); }
                return used[i];
            }
            faces.Add(new MeshFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D)));
        }
        Vertices.Clear();
        Vertices.AddVertices(points);
        Faces.Clear();
        Faces.AddFaces(faces);
        Normals.Clear();
        FaceNormals.Clear();
        return true;
    }

    public Mesh DuplicateMesh() => (Mesh)Duplicate();

    /// <summary>Reverses the face orientation (and so the normals).</summary>
    public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
    {
        if (faceOrientation)
        {
            for (var i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Faces[i] = f.IsTriangle ? new MeshFace(f.A, f.C, f.B) : new MeshFace(f.A, f.D, f.C, f.B);
            }
        }
        // With faceOrientation false the windings are unchanged, so recomputing gives the same
        // normals again and nothing is reversed; RhinoCommon's Flip reverses the existing vertex
        // and face normals whenever their flags are set.
        if (vertexNormals && Normals.Count > 0) Normals.ComputeNormals();
        if (faceNormals && FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
    }

    /// <summary>Meshes every face of the brep: a planar polygon face is triangulated, other faces become a grid.</summary>
    public static Mesh[]? CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        var meshes = brep.Faces.Select(face => face.ToMesh(meshingParameters)).Where(m => m.Faces.Count > 0).ToArray();
        return meshes.Length == 0 ? null : meshes;
    }

    public override bool Transform(Transform xform)
    {
        for (var i = 0; i < Vertices.Count; i++)
        {
            var p = Vertices.Points[i];
            p.Transform(xform);
            Vertices.Points[i] = p;
        }
        if (Normals.Count > 0) Normals.ComputeNormals();
        if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new(Vertices.Points);

    internal IEnumerable<(Point3d A, Point3d B, Point3d C, int Face)> Triangles()
    {
        for (var i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            var p = Vertices.Points;
            yield return (p[f.A], p[f.B], p[f.C], i);
            if (f.IsQuad) yield return (p[f.A], p[f.C], p[f.D], i);
        }
    }

    /// <summary>The nearest point on the mesh; maximumDistance 0 means any distance.</summary>
    public MeshPoint? ClosestMeshPoint(Point3d testPoint, double maximumDistance)
    {
        MeshPoint? best = null;
        var bestDistance = double.MaxValue;
        foreach (var (a, b, c, face) in Triangles())
        {
            var p = ClosestPointOnTriangle(testPoint, a, b, c);
            var distance = p.DistanceTo(testPoint);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                // Only FaceIndex is filled in; RhinoCommon's ClosestMeshPoint also gives the
                // closest point itself and its position within the face.
                best = new MeshPoint { FaceIndex = face };
            }
        }
        if (best is null || (maximumDistance > 0 && bestDistance > maximumDistance)) return null;
        return best;
    }

    /// <summary>The normal of the face the mesh point lies on.</summary>
    public Vector3d NormalAt(MeshPoint meshPoint)
    {
        // This is the flat normal of the face's A, B, C triangle, so a bent quad's D corner plays
        // no part; RhinoCommon's NormalAt(MeshPoint) interpolates the vertex normals at the
        // point's position in the face.
        var f = Faces[meshPoint.FaceIndex];
        var p = Vertices.Points;
        var normal = Vector3d.CrossProduct(p[f.B] - p[f.A], p[f.C] - p[f.A]);
        normal.Unitize();
        return normal;
    }

    internal static Point3d ClosestPointOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        // Ericson, Real-Time Collision Detection, 5.1.5.
        var ab = b - a; var ac = c - a; var ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) return b;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) return c;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        var denominator = 1 / (va + vb + vc);
        return a + ab * (vb * denominator) + ac * (vc * denominator);
    }

    internal override JsonObject ToJson() => new()
    {
        ["type"] = "mesh",
        ["vertices"] = JsonGeometry.Write(Vertices.Points),
        ["faces"] = new JsonArray(Faces.Select(f => (JsonNode)new JsonArray(f.A, f.B, f.C, f.D)).ToArray())
    };

    internal static Mesh ReadJson(JsonObject json)
    {
        var mesh = new Mesh();
        mesh.Vertices.AddVertices(JsonGeometry.ReadPoints(json["vertices"]!));
        foreach (var face in json["faces"]!.AsArray())
        {
            mesh.Faces.AddFace((int)face![0]!, (int)face[1]!, (int)face[2]!, (int)face[3]!);
        }
        return mesh;
    }
}

public partial class MeshVertexList : IEnumerable<Point3f>
{
    internal readonly List<Point3d> Points = [];

    internal MeshVertexList() { }

    public int Count => Points.Count;
    /// <summary>
    /// Has no effect in this stub, where vertices are always stored as Point3d; in RhinoCommon this
    /// flag chooses whether double-precision vertices are kept.
    /// </summary>
    public bool UseDoublePrecisionVertices { get; set; }
    public Point3f this[int index] { get => new((float)Points[index].X, (float)Points[index].Y, (float)Points[index].Z); set => Points[index] = value; }
    public int Add(Point3d vertex) { Points.Add(vertex); return Points.Count - 1; }
    public bool AddVertices(IEnumerable<Point3d> vertices) { Points.AddRange(vertices); return true; }
    public void Clear() => Points.Clear();
    public IEnumerator<Point3f> GetEnumerator() { for (var i = 0; i < Points.Count; i++) yield return this[i]; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class MeshFaceList : IEnumerable<MeshFace>
{
    private readonly List<MeshFace> faces = [];

    internal MeshFaceList() { }

    public int Count => faces.Count;
    public MeshFace this[int index] { get => faces[index]; set => faces[index] = value; }
    public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
    public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
    public int AddFace(MeshFace face) { faces.Add(face); return faces.Count - 1; }
    public int[] AddFaces(IEnumerable<MeshFace> newFaces) => newFaces.Select(AddFace).ToArray();
    public void Clear() => faces.Clear();
    public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Vertex normals: the normalised sum of the normals of the faces around each vertex.</summary>
public partial class MeshVertexNormalList : IEnumerable<Vector3d>
{
    private readonly Mesh mesh;
    private readonly List<Vector3d> normals = [];

    internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

    public int Count => normals.Count;
    public void Clear() => normals.Clear();

    public bool ComputeNormals()
    {
        var sums = new Vector3d[mesh.Vertices.Count];
        foreach (var f in mesh.Faces)
        {
            var p = mesh.Vertices.Points;
            var normal = Vector3d.CrossProduct(p[f.B] - p[f.A], p[f.C] - p[f.A]);
            foreach (var i in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : [f.A, f.B, f.C]) sums[i] += normal;
        }
        normals.Clear();
        foreach (var sum in sums)
        {
            var n = sum;
            n.Unitize();
            normals.Add(n);
        }
        return true;
    }

    public IEnumerator<Vector3d> GetEnumerator() => normals.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class MeshFaceNormalList : IEnumerable<Vector3d>
{
    private readonly Mesh mesh;
    private readonly List<Vector3d> normals = [];

    internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }

    public int Count => normals.Count;
    public void Clear() => normals.Clear();

    public bool ComputeFaceNormals()
    {
        normals.Clear();
        foreach (var f in mesh.Faces)
        {
            var p = mesh.Vertices.Points;
            var normal = f.IsQuad
                ? Vector3d.CrossProduct(p[f.C] - p[f.A], p[f.D] - p[f.B])
                : Vector3d.CrossProduct(p[f.B] - p[f.A], p[f.C] - p[f.A]);
            normal.Unitize();
            normals.Add(normal);
        }
        return true;
    }

    public IEnumerator<Vector3d> GetEnumerator() => normals.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class MeshingParameters
{
    public MeshingParameters() { }

    /// <summary>Settings for render meshes: a new object on each call, so callers may change it.</summary>
    public static MeshingParameters QualityRenderMesh => new() { RefineAngle = 20 * Math.PI / 180, GridMinCount = 16, RelativeTolerance = 0 };
    public static MeshingParameters Default => new();

    public bool JaggedSeams { get; set; }
    public double RelativeTolerance { get; set; }
    public double Tolerance { get; set; }
    public double RefineAngle { get; set; }
    public double MinimumEdgeLength { get; set; } = 0.0001;
    public double MaximumEdgeLength { get; set; }
    public int GridMinCount { get; set; } = 8;
}
