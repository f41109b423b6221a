/*
 * Packs a DomainMesh into a single graphics geometry buffer that holds float32 positions followed
 * by triangle indices, with metadata giving each part's offset. Faces are read in turn by their
 * leading vertex count, and quads are split into two triangles. Any other count, a face running
 * past the end of the list, or a vertex list whose length is not a multiple of three returns null.
 * The index width depends on the vertex count.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Data.Graphics.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class MeshToGraphicsGeometryConverter
{
  /// <summary>
  /// Converts a domain mesh (vertices + faces in flattened format) to a Zalsavex graphics geometry.
  /// Faces are flattened: [vertexCount, v0, v1, v2, ...]. Triangles and quads supported. Returns null if invalid or unsupported.
  /// Optimizes to UInt16 when possible (vertex count &lt; 65535), otherwise uses UInt32.
  /// </summary>
  public static Zalsavex.Data.Graphics.V1.Geometry? ToGeometry(DomainMesh? domainMesh)
  {
    if (domainMesh == null)
    {
      return null;
    }

    var vertices = domainMesh.Vertices;
    var faces = domainMesh.Faces;

    // Fewer than three coordinates, or fewer than the three face entries a count needs, cannot
    // describe a mesh.
    if (vertices == null || vertices.Count < 3 || faces == null || faces.Count < 3)
    {
      return null;
    }

    var vertexCount = vertices.Count / 3;
    if (vertexCount * 3 != vertices.Count)
    {
      return null;
    }

    var indices = new List<uint>();
    var idx = 0;
    while (idx < faces.Count)
    {
      // For example, faces [4, 0, 1, 2, 3] yield the indices 0, 1, 2, 0, 2, 3.
      var faceCount = faces[idx];
      if (faceCount < 3 || faceCount > 4 || idx + 1 + faceCount > faces.Count)
      {
        return null;
      }

      if (faceCount == 3)
      {
        indices.Add((uint)faces[idx + 1]);
        indices.Add((uint)faces[idx + 2]);
        indices.Add((uint)faces[idx + 3]);
      }
      else
      {
        // The quad is split along the v0 to v2 diagonal, keeping the same winding in both
        // triangles.
        indices.Add((uint)faces[idx + 1]);
        indices.Add((uint)faces[idx + 2]);
        indices.Add((uint)faces[idx + 3]);
        indices.Add((uint)faces[idx + 1]);
        indices.Add((uint)faces[idx + 3]);
        indices.Add((uint)faces[idx + 4]);
      }

      // Steps past the count and its indices to the next face's count.
      idx += 1 + faceCount;
    }

    if (indices.Count == 0)
    {
      return null;
    }

    // With at most 65534 vertices the indices are written as two-byte values, which halves the
    // index bytes.
    var useUInt16 = vertexCount < 65535;
    byte[] indexData;
    Zalsavex.Data.Graphics.V1.IndexDataType indexDataType;
    if (useUInt16)
    {
      var indices16 = new ushort[indices.Count];
      for (var i = 0; i < indices.Count; i++)
      {
        indices16[i] = (ushort)indices[i];
      }
      indexDataType = Zalsavex.Data.Graphics.V1.IndexDataType.Uint16;
      indexData = new byte[indices16.Length * 2];
      // BlockCopy copies raw memory, so the bytes are in the machine's byte order.
      System.Buffer.BlockCopy(indices16, 0, indexData, 0, indexData.Length);
    }
    else
    {
      var indices32 = indices.ToArray();
      indexDataType = Zalsavex.Data.Graphics.V1.IndexDataType.Uint32;
      indexData = new byte[indices32.Length * 4];
      System.Buffer.BlockCopy(indices32, 0, indexData, 0, indexData.Length);
    }

    // Single buffer: vertices then indices.
    var vertexData = new byte[vertexCount * 3 * 4];
    for (var i = 0; i < vertexCount; i++)
    {
      // Each vertex takes 12 bytes, and each double is narrowed to float.
      var offset = i * 3 * 4;
      System.Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3]), 0, vertexData, offset, 4);
      System.Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3 + 1]), 0, vertexData, offset + 4, 4);
      System.Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3 + 2]), 0, vertexData, offset + 8, 4);
    }

    var vertexByteLength = vertexData.Length;
    var combinedData = new byte[vertexByteLength + indexData.Length];
    System.Buffer.BlockCopy(vertexData, 0, combinedData, 0, vertexByteLength);
    System.Buffer.BlockCopy(indexData, 0, combinedData, vertexByteLength, indexData.Length);

    var attrMeta = new AttributeMetadata
    {
      Offset = 0,
      Id = AttributeId.Position,
      Dimension = 3,
      DataType = AttributeDataType.Float32,
      Stride = 12
    };

    // Because the indices follow the vertices, this offset equals the vertex byte length, for
    // example 48 for 4 vertices.
    var indexMetadata = new IndexMetadata
    {
      Offset = (uint)vertexByteLength, // Bytes from start of combined data to first index
      DataType = indexDataType,
      NumIndices = (uint)indices.Count
    };

    var graphicsGeometry = new Zalsavex.Data.Graphics.V1.Geometry
    {
      Topology = Topology.Triangles,
      Encoding = Encoding.Unencoded,
      NumVertices = (uint)vertexCount,
      AttributeMetadata = { attrMeta },
      IndexMetadata = indexMetadata,
      Data = ByteString.CopyFrom(combinedData)
    };

    return graphicsGeometry;
  }
}
