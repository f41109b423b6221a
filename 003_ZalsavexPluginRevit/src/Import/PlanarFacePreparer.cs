/*
 * Prepares a triangle mesh so Revit can build faces from it. Triangle records are read from the
 * face list, and vertices are transformed by the world matrix and converted from metres to feet.
 * Edge-adjacent triangles whose normals and planes agree are merged with union-find. Each merged
 * group's boundary edges are then traced into loops, with the longest loop first. A group whose
 * boundary cannot be traced is emitted as one face per triangle. Every output point is stored
 * relative to the vertex centroid, which becomes the PreparedMesh origin.
 */
namespace Zalsavex.Plugin.Revit.Import;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Converts a domain mesh into Revit-native face geometry.
/// Coplanar triangle faces are merged into single polygonal faces with outer
/// boundary and optional hole loops so Revit can stitch a valid solid.
/// </summary>
internal static class PlanarFacePreparer
{
    // Metres → feet: 1 m = 1 / 0.3048 ft ≈ 3.280839895.
    private const double MetersToFeet = 3.280839895;

    // Two triangle normals agreeing up to ~1.8° are merged.
    private const double CoplanarNormalDot = 0.9995;

    /// <summary>
    /// This is the allowed gap between planes, in feet after conversion. It is about 0.03 mm.
    /// </summary>
    private const double CoplanarDistanceFeet = 0.0001;

    /// <summary>
    /// Merge coplanar adjacent triangles, then project the centroid into the
    /// mesh origin so dense sub-millimetre snapping is not defeated by huge
    /// world coordinates. Returns <c>null</c> when the mesh is empty or
    /// contains non-triangle faces.
    /// </summary>
    public static PreparedMesh? Prepare(DomainMesh mesh, double[] worldMatrix)
    {
        _ = mesh.ThrowIfNull(nameof(mesh));
        _ = worldMatrix.ThrowIfNull(nameof(worldMatrix));

        var triangleIndices = ToTriangleIndices(mesh.Faces);
        // Vertices holds flat xyz doubles, so a count below 3 means there is not even one full
        // vertex.
        if (triangleIndices is null || mesh.Vertices is null || mesh.Vertices.Count < 3)
        {
            return null;
        }

        var transformedVertices = TransformVertices(mesh.Vertices, worldMatrix);
        var centroid = ComputeCentroid(transformedVertices);

        // Subtracting the centroid keeps the coordinates small, and the centroid is returned
        // separately as the origin.
        var polygonalFaces = BuildPolygonalFaces(transformedVertices, triangleIndices, centroid);

        return new PreparedMesh(
            polygonalFaces,
            centroid.X,
            centroid.Y,
            centroid.Z,
            vertexCount: transformedVertices.Length,
            triangleCount: triangleIndices.Count / 3);
    }

    /// <summary>
    /// Faces are read as four-int records, each a count followed by indices. For example, [3,0,1,2,
    /// 3,2,1,3] gives [0,1,2, 2,1,3]. Any count other than 3 rejects the whole mesh, and a trailing
    /// partial record is ignored.
    /// </summary>
    private static List<int>? ToTriangleIndices(IReadOnlyList<int>? faces)
    {
        if (faces is null || faces.Count < 4)
        {
            return null;
        }

        var triangleIndices = new List<int>(capacity: faces.Count / 4 * 3);
        for (var index = 0; index + 3 < faces.Count; index += 4)
        {
            if (faces[index] != 3)
            {
                return null;
            }

            triangleIndices.Add(faces[index + 1]);
            triangleIndices.Add(faces[index + 2]);
            triangleIndices.Add(faces[index + 3]);
        }

        return triangleIndices.Count >= 3 ? triangleIndices : null;
    }

    private static XYZ[] TransformVertices(IReadOnlyList<double> positions, double[] worldMatrix)
    {
        var vertices = new List<XYZ>(capacity: positions.Count / 3);
        // Trailing doubles that do not make a full xyz triple are dropped.
        for (var index = 0; index + 2 < positions.Count; index += 3)
        {
            var x = positions[index];
            var y = positions[index + 1];
            var z = positions[index + 2];

            (x, y, z) = ApplyTransformation(worldMatrix, x, y, z);

            // The matrix is applied in source units, and the result is scaled to feet afterwards.
            vertices.Add(new XYZ(
                x * MetersToFeet,
                y * MetersToFeet,
                z * MetersToFeet));
        }

        return [.. vertices];
    }

    /// <summary>
    /// Every transformed vertex counts toward the mean, including vertices no triangle uses.
    /// </summary>
    private static XYZ ComputeCentroid(XYZ[] vertices)
    {
        if (vertices.Length == 0)
        {
            return XYZ.Zero;
        }

        double sumX = 0;
        double sumY = 0;
        double sumZ = 0;
        foreach (var vertex in vertices)
        {
            sumX += vertex.X;
            sumY += vertex.Y;
            sumZ += vertex.Z;
        }

        var inverseCount = 1.0 / vertices.Length;
        return new XYZ(sumX * inverseCount, sumY * inverseCount, sumZ * inverseCount);
    }

    private static IList<IList<IList<XYZ>>> BuildPolygonalFaces(
        XYZ[] vertices,
        List<int> triangleIndices,
        XYZ origin)
    {
        var triangleCount = triangleIndices.Count / 3;
        if (triangleCount == 0)
        {
            return Array.Empty<IList<IList<XYZ>>>();
        }

        var triVerts = new int[triangleCount, 3];
        var normals = new XYZ[triangleCount];
        var planeDistances = new double[triangleCount];
        // A triangle flagged here is left out of merging and grouping, so it produces no output
        // face.
        var degenerate = new bool[triangleCount];

        for (var tri = 0; tri < triangleCount; tri++)
        {
            var a = triangleIndices[tri * 3];
            var b = triangleIndices[(tri * 3) + 1];
            var c = triangleIndices[(tri * 3) + 2];

            if (a < 0 || b < 0 || c < 0
                || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
            {
                degenerate[tri] = true;
                continue;
            }

            var p0 = vertices[a];
            var p1 = vertices[b];
            var p2 = vertices[c];

            // The cross product's length is twice the triangle's area. A length below 1e-12 square
            // feet marks a zero-area triangle, whose normal would be meaningless.
            var normal = p1.Subtract(p0).CrossProduct(p2.Subtract(p0));
            var length = normal.GetLength();
            if (length < 1e-12)
            {
                degenerate[tri] = true;
                continue;
            }

            normal = normal.Multiply(1.0 / length);
            triVerts[tri, 0] = a;
            triVerts[tri, 1] = b;
            triVerts[tri, 2] = c;
            normals[tri] = normal;
            // This stores d = n·p0, the signed distance of the triangle's plane from the origin,
            // for the coplanarity test below.
            planeDistances[tri] = normal.DotProduct(p0);
            degenerate[tri] = false;
        }

        var parent = new int[triangleCount];
        for (var index = 0; index < triangleCount; index++)
        {
            parent[index] = index;
        }

        var edgeToTris = new Dictionary<(int A, int B), List<int>>();

        // Find uses path halving: each step points a node at its grandparent, which keeps the
        // trees shallow.
        int Find(int x)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }

            return x;
        }

        void Union(int a, int b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb)
            {
                parent[rb] = ra;
            }
        }

        void AddEdge(int tri, int a, int b)
        {
            // The edge key is undirected, so a→b and b→a fall in the same bucket however the two
            // triangles wind.
            var normalized = a < b ? (a, b) : (b, a);
            if (!edgeToTris.TryGetValue(normalized, out var trisForEdge))
            {
                trisForEdge = new List<int>(capacity: 2);
                edgeToTris[normalized] = trisForEdge;
            }

            trisForEdge.Add(tri);
        }

        for (var tri = 0; tri < triangleCount; tri++)
        {
            if (degenerate[tri])
            {
                continue;
            }

            AddEdge(tri, triVerts[tri, 0], triVerts[tri, 1]);
            AddEdge(tri, triVerts[tri, 1], triVerts[tri, 2]);
            AddEdge(tri, triVerts[tri, 2], triVerts[tri, 0]);
        }

        foreach (var trisForEdge in edgeToTris.Values)
        {
            // Only edges shared by exactly two triangles can merge. Border edges with one
            // triangle, and non-manifold edges with three or more, never do.
            if (trisForEdge.Count != 2)
            {
                continue;
            }

            var tri1 = trisForEdge[0];
            var tri2 = trisForEdge[1];
            if (degenerate[tri1] || degenerate[tri2])
            {
                continue;
            }

            var dot = normals[tri1].DotProduct(normals[tri2]);
            // A dot product of at least 0.9995 means the normals differ by under about 1.8°.
            // Triangles facing opposite ways give a dot near −1 and are not merged.
            if (dot < CoplanarNormalDot)
            {
                continue;
            }

            // Agreeing normals alone could describe parallel planes, so one vertex of tri2 must
            // also lie on tri1's plane.
            var vertex = vertices[triVerts[tri2, 0]];
            var planeDistance = normals[tri1].DotProduct(vertex);
            if (Math.Abs(planeDistance - planeDistances[tri1]) > CoplanarDistanceFeet)
            {
                continue;
            }

            Union(tri1, tri2);
        }

        var faceGroups = new Dictionary<int, List<int>>();
        for (var tri = 0; tri < triangleCount; tri++)
        {
            if (degenerate[tri])
            {
                continue;
            }

            // Triangles are grouped by their union-find root, so each group is one connected
            // coplanar patch.
            var root = Find(tri);
            if (!faceGroups.TryGetValue(root, out var group))
            {
                group = [];
                faceGroups[root] = group;
            }

            group.Add(tri);
        }

        var builtFaces = new List<IList<IList<XYZ>>>(capacity: faceGroups.Count);
        foreach (var group in faceGroups.Values)
        {
            if (TryBuildBoundaryLoops(group, triVerts, vertices, out var loops) && loops is not null && loops.Count > 0)
            {
                builtFaces.Add(ToFace(loops, vertices, origin));
            }
            else
            {
                // If loop tracing fails, each triangle in the group becomes its own face with one
                // three-point loop.
                foreach (var tri in group)
                {
                    builtFaces.Add(
                    [
                        [
                            vertices[triVerts[tri, 0]] - origin,
                            vertices[triVerts[tri, 1]] - origin,
                            vertices[triVerts[tri, 2]] - origin,
                        ],
                    ]);
                }
            }
        }

        return builtFaces.Count > 0 ? builtFaces : Array.Empty<IList<IList<XYZ>>>();
    }

    private static List<IList<XYZ>> ToFace(
        IList<IList<int>> loops,
        XYZ[] vertices,
        XYZ origin)
    {
        var face = new List<IList<XYZ>>(loops.Count);
        foreach (var loop in loops)
        {
            var points = new List<XYZ>(loop.Count);
            foreach (var idx in loop)
            {
                points.Add(vertices[idx] - origin);
            }

            face.Add(points);
        }

        return face;
    }

    /// <summary>
    /// Edges used exactly once within the group form its boundary. Each boundary edge keeps the
    /// direction it has in its triangle, so loops follow the triangles' winding. The method returns
    /// false, sending the caller to the per-triangle fallback, in these cases: a vertex starts two
    /// boundary edges, fewer than three boundary edges exist, or a walk hits a dead end or a loop
    /// shorter than three.
    /// </summary>
    private static bool TryBuildBoundaryLoops(
        List<int> triangles,
        int[,] triVerts,
        XYZ[] vertices,
        out IList<IList<int>>? loops)
    {
        loops = null;

        var edgeCount = new Dictionary<(int A, int B), int>();
        var directed = new Dictionary<(int From, int To), int>();

        void Add(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            edgeCount[key] = edgeCount.TryGetValue(key, out var c) ? c + 1 : 1;
            directed[(a, b)] = directed.TryGetValue((a, b), out var d) ? d + 1 : 1;
        }

        foreach (var tri in triangles)
        {
            Add(triVerts[tri, 0], triVerts[tri, 1]);
            Add(triVerts[tri, 1], triVerts[tri, 2]);
            Add(triVerts[tri, 2], triVerts[tri, 0]);
        }

        var boundaryNext = new Dictionary<int, int>();
        foreach (var pair in directed)
        {
            var (from, to) = pair.Key;
            var key = from < to ? (from, to) : (to, from);
            if (!edgeCount.TryGetValue(key, out var count) || count != 1)
            {
                continue;
            }

            // A vertex with two outgoing boundary edges, such as two loops touching at one point,
            // leaves the next step ambiguous, so tracing stops.
            if (boundaryNext.ContainsKey(from))
            {
                return false;
            }

            boundaryNext[from] = to;
        }

        if (boundaryNext.Count < 3)
        {
            return false;
        }

        var loopsList = new List<List<int>>();
        var unvisited = new Dictionary<int, int>(boundaryNext);

        while (unvisited.Count > 0)
        {
            // Starting from the smallest vertex index makes the loop start and loop order
            // repeatable between runs.
            var start = unvisited.Keys.Min();
            var loop = new List<int>();
            var node = start;
            var visited = new HashSet<int>();

            while (visited.Add(node))
            {
                loop.Add(node);
                if (!unvisited.TryGetValue(node, out var next))
                {
                    return false;
                }

                unvisited.Remove(node);
                node = next;

                if (node == start)
                {
                    break;
                }

                // This caps the walk so that a cycle which never returns to start cannot run
                // forever.
                if (loop.Count > boundaryNext.Count + 2)
                {
                    return false;
                }
            }

            if (node != start || loop.Count < 3)
            {
                return false;
            }

            var sealedLoop = new List<int>(loop.Count);
            foreach (var idx in loop)
            {
                sealedLoop.Add(idx);
            }

            loopsList.Add(sealedLoop);
        }

        if (loopsList.Count == 0)
        {
            return false;
        }

        // Loops are sorted by perimeter, longest first, so the longest loop leads the face and the
        // rest follow as holes.
        loopsList.Sort((a, b) => LoopPerimeter(b, vertices).CompareTo(LoopPerimeter(a, vertices)));

        loops = [.. loopsList.Cast<IList<int>>()];
        return true;
    }

    private static double LoopPerimeter(List<int> loop, XYZ[] vertices)
    {
        var total = 0.0;
        for (var i = 0; i < loop.Count; i++)
        {
            // The modulo adds the closing edge back to the first point. For a unit square this
            // gives 4.
            total += vertices[loop[i]].DistanceTo(vertices[loop[(i + 1) % loop.Count]]);
        }

        return total;
    }

    /// <summary>
    /// The matrix is read as row-major, with its first three rows as rotation/scale plus a
    /// translation column in elements 3, 7 and 11. Elements 12–15 are not read, and there is no
    /// perspective divide. For example, identity with matrix[3] = 10 moves x by +10.
    /// </summary>
    private static (double X, double Y, double Z) ApplyTransformation(double[] matrix, double x, double y, double z)
    {
        var outX = matrix[0] * x + matrix[1] * y + matrix[2] * z + matrix[3];
        var outY = matrix[4] * x + matrix[5] * y + matrix[6] * z + matrix[7];
        var outZ = matrix[8] * x + matrix[9] * y + matrix[10] * z + matrix[11];
        return (outX, outY, outZ);
    }
}
