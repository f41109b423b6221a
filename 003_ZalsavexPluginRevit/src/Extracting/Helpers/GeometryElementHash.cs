#nullable enable
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;

using Murmur;

namespace Zalsavex.Plugin.Revit.Extracting.Helpers;

/// <summary>
/// Provides utilities for hashing Revit GeometryElement content into byte-array hashes.
/// </summary>
public static class GeometryElementHash
{
    /// <summary>
    /// Tag bytes written before each record separate otherwise identical numeric sequences of
    /// different geometry kinds, so a face and an edge with the same numbers hash differently.
    /// </summary>
    static readonly byte[] SOLID_BYTES = Encoding.UTF8.GetBytes("SOLID");
    static readonly byte[] FACE_BYTES = Encoding.UTF8.GetBytes("FACE");
    static readonly byte[] EDGE_BYTES = Encoding.UTF8.GetBytes("EDGE");
    static readonly byte[] VOLUME_BYTES = Encoding.UTF8.GetBytes("VOLUME");
    static readonly byte[] CENTROID_BYTES = Encoding.UTF8.GetBytes("CENTROID");
    static readonly byte[] MESH_BYTES = Encoding.UTF8.GetBytes("MESH");
    static readonly byte[] VERTEX_BYTES = Encoding.UTF8.GetBytes("V");
    static readonly byte[] TRIANGLE_BYTES = Encoding.UTF8.GetBytes("T");
    static readonly byte[] CURVE_BYTES = Encoding.UTF8.GetBytes("CURVE");
    static readonly byte[] POINT_BYTES = Encoding.UTF8.GetBytes("POINT");
    /// <summary>
    /// Shared scratch buffers make hashing non-reentrant; concurrent calls on different threads
    /// would corrupt each other's bytes.
    /// </summary>
    static readonly byte[] DOUBLE_BUFFER = new byte[sizeof(double)];
    static readonly byte[] INT_BUFFER = new byte[sizeof(int)];

    /// <summary>
    /// Samples content from a Revit GeometryElement container into a stable byte-array hash.
    /// </summary>
    /// <param name="geometryElement">The GeometryElement to hash.</param>
    /// <returns>A byte-array identifier that can be used to identify a specific Revit GeometryElement.</returns>
    public static byte[] ComputeHash(GeometryElement geometryElement)
    {
        // 32-bit MurmurHash with seed 0, so results are only comparable between runs that use the
        // same seed and width.
        using var hash = MurmurHash.Create32(0u, true) ?? throw new NullReferenceException("Failed to created SHA256 implementation instance.");

        var stack = new Stack<GeometryObject>();
        // Traversal is a stack, so objects are hashed in reverse pop order; changing to a queue or
        // to recursion changes every hash value.
        geometryElement.ForEach(stack.Push);
        while (stack.Count > 0)
        {
            var gObj = stack.Pop();
            if (gObj is null)
            {
                continue;
            }

            if (gObj is GeometryInstance instance)
            {
                // Symbol geometry is hashed in the symbol's own coordinates, so moving an instance
                // without changing its symbol leaves the hash unchanged.
                instance.GetSymbolGeometry().ForEach(stack.Push);
            }
            else
            {
                // Geometry kinds not listed here add nothing to the hash.
                switch (gObj)
                {
                    case Solid solid:
                        HashSolid(solid, hash);
                        break;
                    case Mesh mesh:
                        HashMesh(mesh, hash);
                        break;
                    case Curve curve:
                        HashCurve(curve, hash);
                        break;
                    case Point point:
                        HashPoint(point, hash);
                        break;
                }
            }
        }

        // Finalization must follow all TransformBlock calls; the hash value is only defined after
        // it.
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return hash.Hash ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Hashes a Solid geometry object including its faces, edges, volume, and centroid.
    /// </summary>
    /// <param name="solid">The Solid to hash.</param>
    /// <param name="hash">The Murmur32 hash algorithm instance.</param>
    static void HashSolid(Solid solid, HashAlgorithm hash)
    {
        // Solids with effectively zero volume contribute nothing, so adding or removing empty
        // solids never changes the hash.
        if (MathExtensions.AlmostEquals(solid.Volume, 0.0, 1e-10))
        {
            return;
        }

        hash.TransformBlock(SOLID_BYTES, 0, SOLID_BYTES.Length, null, 0);

        foreach (Face face in solid.Faces)
        {
            hash.TransformBlock(FACE_BYTES, 0, FACE_BYTES.Length, null, 0);
            WriteDouble(DOUBLE_BUFFER, face.Area);
            hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);

            // Only a direction vector is hashed per surface type; ruled and other faces contribute
            // just area and edges.
            switch (face)
            {
                case PlanarFace pf:
                    HashXYZ(pf.FaceNormal, hash);
                    break;
                case CylindricalFace cf:
                    HashXYZ(cf.Axis, hash);
                    break;
                case ConicalFace c:
                    HashXYZ(c.Axis, hash);
                    break;
                case RevolvedFace r:
                    HashXYZ(r.Axis, hash);
                    break;
                case RuledFace _:
                    break;
            }

            foreach (EdgeArray edges in face.EdgeLoops)
            {
                foreach (Edge edge in edges)
                {
                    hash.TransformBlock(EDGE_BYTES, 0, EDGE_BYTES.Length, null, 0);
                    WriteDouble(DOUBLE_BUFFER, edge.ApproximateLength);
                    hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);
                    var curve = edge.AsCurve();
                    HashXYZ(curve.GetEndPoint(0), hash);
                    HashXYZ(curve.GetEndPoint(1), hash);
                }
            }
        }

        hash.TransformBlock(VOLUME_BYTES, 0, VOLUME_BYTES.Length, null, 0);
        WriteDouble(DOUBLE_BUFFER, solid.Volume);
        hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);
        hash.TransformBlock(CENTROID_BYTES, 0, CENTROID_BYTES.Length, null, 0);
        // The centroid is hashed via its string form, so the hash depends on XYZ.ToString
        // formatting and rounding rather than exact bits.
        var centroidBytes = Encoding.UTF8.GetBytes(solid.ComputeCentroid().ToString());
        hash.TransformBlock(centroidBytes, 0, centroidBytes.Length, null, 0);
    }

    /// <summary>
    /// Hashes a Mesh geometry object including its vertices and triangles.
    /// </summary>
    /// <param name="mesh">The Mesh to hash.</param>
    /// <param name="hash">The Murmur32 hash algorithm instance.</param>
    static void HashMesh(Mesh mesh, HashAlgorithm hash)
    {
        hash.TransformBlock(MESH_BYTES, 0, MESH_BYTES.Length, null, 0);

        IList<XYZ> vertices = mesh.Vertices;
        for (int i = 0; i < vertices.Count; i++)
        {
            hash.TransformBlock(VERTEX_BYTES, 0, VERTEX_BYTES.Length, null, 0);
            HashXYZ(vertices[i], hash);
        }

        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            hash.TransformBlock(TRIANGLE_BYTES, 0, TRIANGLE_BYTES.Length, null, 0);
            MeshTriangle triangle = mesh.get_Triangle(i);
            // Triangle indices (uint) are written little-endian regardless of machine byte order.
            WriteUInt(INT_BUFFER, triangle.get_Index(0));
            hash.TransformBlock(INT_BUFFER, 0, INT_BUFFER.Length, null, 0);
            WriteUInt(INT_BUFFER, triangle.get_Index(1));
            hash.TransformBlock(INT_BUFFER, 0, INT_BUFFER.Length, null, 0);
            WriteUInt(INT_BUFFER, triangle.get_Index(2));
            hash.TransformBlock(INT_BUFFER, 0, INT_BUFFER.Length, null, 0);
        }
    }

    /// <summary>
    /// Hashes a Curve geometry object including its start/end points (if bound) and length.
    /// </summary>
    /// <param name="curve">The Curve to hash.</param>
    /// <param name="hash">The Murmur32 hash algorithm instance.</param>
    static void HashCurve(Curve curve, HashAlgorithm hash)
    {
        hash.TransformBlock(CURVE_BYTES, 0, CURVE_BYTES.Length, null, 0);
        WriteDouble(DOUBLE_BUFFER, curve.Length);
        hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);

        // Unbound curves have no endpoints, so only their length is hashed.
        if (curve.IsBound)
        {
            HashXYZ(curve.GetEndPoint(0), hash);
            HashXYZ(curve.GetEndPoint(1), hash);
        }
    }

    /// <summary>
    /// Hashes a Point geometry object by hashing its coordinate.
    /// </summary>
    /// <param name="point">The Point to hash.</param>
    /// <param name="hash">The Murmur32 hash algorithm instance.</param>
    static void HashPoint(Point point, HashAlgorithm hash)
    {
        HashXYZ(point.Coord, hash);
    }

    /// <summary>
    /// Hashes an XYZ point by writing its X, Y, and Z double values.
    /// </summary>
    /// <param name="xyz">The XYZ point to hash.</param>
    /// <param name="hash">The Murmur32 hash algorithm instance.</param>
    static void HashXYZ(XYZ xyz, HashAlgorithm hash)
    {
        hash.TransformBlock(POINT_BYTES, 0, POINT_BYTES.Length, null, 0);
        WriteDouble(DOUBLE_BUFFER, xyz.X);
        hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);
        WriteDouble(DOUBLE_BUFFER, xyz.Y);
        hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);
        WriteDouble(DOUBLE_BUFFER, xyz.Z);
        hash.TransformBlock(DOUBLE_BUFFER, 0, DOUBLE_BUFFER.Length, null, 0);
    }

    /// <summary>
    /// Writes a double value to an 8-byte buffer in little-endian order.
    /// </summary>
    /// <param name="buffer">8-byte buffer to write to.</param>
    /// <param name="value">The double value to write.</param>
    static void WriteDouble(byte[] buffer, double value)
    {
        // Manual little-endian packing keeps bytes identical across platforms;
        // BitConverter.GetBytes would follow machine byte order. Example: 1.0 gives bits
        // 0x3FF0000000000000, written as 00 00 00 00 00 00 F0 3F.
        long bits = BitConverter.DoubleToInt64Bits(value);
        buffer[0] = (byte)(bits & 0xFF);
        buffer[1] = (byte)((bits >> 8) & 0xFF);
        buffer[2] = (byte)((bits >> 16) & 0xFF);
        buffer[3] = (byte)((bits >> 24) & 0xFF);
        buffer[4] = (byte)((bits >> 32) & 0xFF);
        buffer[5] = (byte)((bits >> 40) & 0xFF);
        buffer[6] = (byte)((bits >> 48) & 0xFF);
        buffer[7] = (byte)((bits >> 56) & 0xFF);
    }

    /// <summary>
    /// Writes an int value to a 4-byte buffer in little-endian order.
    /// </summary>
    /// <param name="buffer">4-byte buffer to write to.</param>
    /// <param name="value">The int value to write.</param>
    static void WriteInt(byte[] buffer, int value)
    {
        buffer[0] = (byte)(value & 0xFF);
        buffer[1] = (byte)((value >> 8) & 0xFF);
        buffer[2] = (byte)((value >> 16) & 0xFF);
        buffer[3] = (byte)((value >> 24) & 0xFF);
    }

    /// <summary>
    /// Writes a uint value to a 4-byte buffer in little-endian order.
    /// </summary>
    /// <param name="buffer">4-byte buffer to write to.</param>
    /// <param name="value">The uint value to write.</param>
    static void WriteUInt(byte[] buffer, uint value)
    {
        buffer[0] = (byte)(value & 0xFF);
        buffer[1] = (byte)((value >> 8) & 0xFF);
        buffer[2] = (byte)((value >> 16) & 0xFF);
        buffer[3] = (byte)((value >> 24) & 0xFF);
    }
}
