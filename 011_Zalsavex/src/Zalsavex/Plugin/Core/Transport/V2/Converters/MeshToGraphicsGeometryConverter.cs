/*
 * Packs a domain mesh into an unencoded triangle graphics geometry. A flat double x,y,z array and
 * face runs become one byte buffer: float32 positions first, then 16- or 32-bit indices. Metadata
 * records each part's offset and type. This is the layout GraphicsGeometryToMeshConverter reads
 * back. Invalid input of any kind returns null.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;
using GraphicsGeometry = Zalsavex.Data.Graphics.V1.Geometry;
using GraphicsTopology = Zalsavex.Data.Graphics.V1.Topology;
using GraphicsEncoding = Zalsavex.Data.Graphics.V1.Encoding;
using GraphicsAttributeId = Zalsavex.Data.Graphics.V1.AttributeId;
using GraphicsAttributeMetadata = Zalsavex.Data.Graphics.V1.AttributeMetadata;
using GraphicsAttributeDataType = Zalsavex.Data.Graphics.V1.AttributeDataType;
using GraphicsIndexMetadata = Zalsavex.Data.Graphics.V1.IndexMetadata;
using GraphicsIndexDataType = Zalsavex.Data.Graphics.V1.IndexDataType;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  public static class MeshToGraphicsGeometryConverter
  {
    public static GraphicsGeometry ToGeometry(DomainMesh domainMesh)
    {
      if (domainMesh == null)
      {
        return null;
      }

      var vertices = domainMesh.Vertices;
      var faces = domainMesh.Faces;

      // At least one vertex (three doubles) and at least three face entries are required.
      if (vertices == null || vertices.Count < 3 || faces == null || faces.Count < 3)
      {
        return null;
      }

      int numVertices = vertices.Count / 3;

      // The vertex array must hold whole x,y,z triples. For example, 10 doubles give 3 vertices,
      // and 3·3 ≠ 10, so the mesh is rejected.
      if (numVertices * 3 != vertices.Count)
      {
        return null;
      }

      // Domain mesh faces are runs of [count, v0, v1, v2(, v3)] for triangles and quads.
      // Expand them to triangle indices for TRIANGLES topology.
      var indices = new List<uint>();
      int idx = 0;
      while (idx < faces.Count)
      {
        int vCount = faces[idx];
        // Each run's count must be 3 or 4, and the whole run must fit in the list. For example,
        // [3,0,1,2, 4,0,1,2,3] yields 3 + 6 = 9 indices.
        if (vCount < 3 || vCount > 4 || idx + 1 + vCount > faces.Count)
        {
          return null;
        }

        if (vCount == 3)
        {
          indices.Add((uint)faces[idx + 1]);
          indices.Add((uint)faces[idx + 2]);
          indices.Add((uint)faces[idx + 3]);
        }
        else
        {
          // Quad → two triangles
          indices.Add((uint)faces[idx + 1]);
          indices.Add((uint)faces[idx + 2]);
          indices.Add((uint)faces[idx + 3]);
          indices.Add((uint)faces[idx + 1]);
          indices.Add((uint)faces[idx + 3]);
          indices.Add((uint)faces[idx + 4]);
        }

        // Skips the count entry plus its vertex entries to land on the next run's count.
        idx += 1 + vCount;
      }

      if (indices.Count == 0)
      {
        return null;
      }

      // Choose index data type based on vertex count
      GraphicsIndexDataType indexDataType;
      byte[] indexBytes;
      // Below 65535 vertices every valid index fits in 16 bits, which halves the index bytes.
      if (numVertices < 65535)
      {
        indexDataType = GraphicsIndexDataType.Uint16;
        var indexArray = new ushort[indices.Count];
        for (int i = 0; i < indices.Count; i++)
        {
          indexArray[i] = (ushort)indices[i];
        }

        indexBytes = new byte[indexArray.Length * 2];
        // BlockCopy copies the array's raw memory, so the bytes are in host byte order.
        Buffer.BlockCopy(indexArray, 0, indexBytes, 0, indexBytes.Length);
      }
      else
      {
        indexDataType = GraphicsIndexDataType.Uint32;
        var indexArray = indices.ToArray();
        indexBytes = new byte[indexArray.Length * 4];
        Buffer.BlockCopy(indexArray, 0, indexBytes, 0, indexBytes.Length);
      }

      // Position: double[] → float32
      var positionData = new byte[numVertices * 3 * 4];
      // Each vertex takes 12 bytes, and its doubles are narrowed to float, which loses precision.
      for (int i = 0; i < numVertices; i++)
      {
        int offset = i * 3 * 4;
        Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3 + 0]), 0, positionData, offset, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3 + 1]), 0, positionData, offset + 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((float)vertices[i * 3 + 2]), 0, positionData, offset + 8, 4);
      }

      // Single data buffer: positions followed by indices
      int byteOffset = positionData.Length;
      // Indices start right after the positions. For example, 4 vertices give 48 position bytes,
      // so the index offset is 48.
      var mergedData = new byte[byteOffset + indexBytes.Length];
      Buffer.BlockCopy(positionData, 0, mergedData, 0, byteOffset);
      Buffer.BlockCopy(indexBytes, 0, mergedData, byteOffset, indexBytes.Length);

      // The stride equals one position's size because the positions are tightly packed with no
      // other attributes.
      var positionMetadata = new GraphicsAttributeMetadata
      {
        Offset = 0,
        Id = GraphicsAttributeId.Position,
        Dimension = 3,
        DataType = GraphicsAttributeDataType.Float32,
        Stride = 3 * sizeof(float),
      };

      var indexMetadata = new GraphicsIndexMetadata
      {
        Offset = (uint)byteOffset,
        DataType = indexDataType,
        NumIndices = (uint)indices.Count,
      };

      return new GraphicsGeometry
      {
        Topology = GraphicsTopology.Triangles,
        Encoding = GraphicsEncoding.Unencoded,
        NumVertices = (uint)numVertices,
        AttributeMetadata = { positionMetadata },
        IndexMetadata = indexMetadata,
        Data = Google.Protobuf.ByteString.CopyFrom(mergedData),
      };
    }
  }
}
