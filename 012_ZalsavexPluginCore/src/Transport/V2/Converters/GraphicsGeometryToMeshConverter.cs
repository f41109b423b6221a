/*
 * Decodes a triangle graphics geometry buffer into a DomainMesh with double vertex coordinates and
 * flattened faces, reading the layout that MeshToGraphicsGeometryConverter writes. Positions are
 * read from the first attribute only. Every offset is checked against the buffer before it is
 * read, and any unsupported or out-of-range layout returns null rather than throwing.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Data.Graphics.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class GraphicsGeometryToMeshConverter
{
  /// <summary>Converts a graphics mesh to the internal mesh model.</summary>
  public static DomainMesh? ToDomain(Zalsavex.Data.Graphics.V1.Geometry? geometry)
  {
    // Only triangle topology with at least one vertex is accepted.
    if (geometry == null || geometry.Topology != Topology.Triangles || geometry.NumVertices == 0)
    {
      return null;
    }

    if (geometry.AttributeMetadata == null || geometry.AttributeMetadata.Count == 0 || geometry.IndexMetadata == null)
    {
      return null;
    }

    var attr = geometry.AttributeMetadata[0];
    // The first attribute must be float32 xyz, and a stride of at least 12 is needed for the three
    // 4-byte floats.
    if (attr.DataType != AttributeDataType.Float32 || attr.Dimension != 3 || attr.Stride < 12)
    {
      return null;
    }

    var data = geometry.Data.ToByteArray();
    var attrOffset = (long)attr.Offset;
    var stride = (long)attr.Stride;
    // The sums are done in long so that large counts cannot overflow int. For example, 4 vertices
    // with stride 12 at offset 0 need 0 + 3*12 + 12 = 48 bytes.
    if ((long)geometry.NumVertices * stride > data.Length
      || attrOffset + ((long)geometry.NumVertices - 1) * stride + 12 > data.Length)
    {
      return null;
    }

    var numVertices = (int)geometry.NumVertices;
    var vertexCoords = new double[numVertices * 3];
    for (var i = 0; i < numVertices; i++)
    {
      var offset = (int)(attrOffset + i * stride);
      // BitConverter reads in the machine's byte order.
      vertexCoords[i * 3] = BitConverter.ToSingle(data, offset);
      vertexCoords[i * 3 + 1] = BitConverter.ToSingle(data, offset + 4);
      vertexCoords[i * 3 + 2] = BitConverter.ToSingle(data, offset + 8);
    }

    var indexMetadata = geometry.IndexMetadata;
    // Two bytes per index for Uint16 and four for anything else; types other than Uint16 and
    // Uint32 are rejected further down.
    var indexSize = indexMetadata.DataType == IndexDataType.Uint16 ? 2L : 4L;
    if ((long)indexMetadata.Offset + (long)indexMetadata.NumIndices * indexSize > data.Length)
    {
      return null;
    }

    var indexOffset = (int)indexMetadata.Offset;
    var numIndices = (int)indexMetadata.NumIndices;
    var rawIndices = new List<int>(numIndices);
    if (indexMetadata.DataType == IndexDataType.Uint16)
    {
      for (var i = 0; i < numIndices; i++)
      {
        var idx = indexOffset + i * 2;
        // A second bounds check on each index read.
        if (idx + 2 > data.Length)
        {
          return null;
        }

        rawIndices.Add(BitConverter.ToUInt16(data, idx));
      }
    }
    else if (indexMetadata.DataType == IndexDataType.Uint32)
    {
      for (var i = 0; i < numIndices; i++)
      {
        var idx = indexOffset + i * 4;
        if (idx + 4 > data.Length)
        {
          return null;
        }

        rawIndices.Add((int)BitConverter.ToUInt32(data, idx));
      }
    }
    else
    {
      return null;
    }

    // Fewer than three indices cannot form a triangle.
    if (rawIndices.Count < 3)
    {
      return null;
    }

    // Domain faces use the flattened mesh convention: a triangle has four entries starting with the vertex count.
    var faces = new List<int>(rawIndices.Count / 3 * 4);
    // Trailing indices that do not fill a triangle are dropped, so 7 indices give two faces.
    for (var i = 0; i + 2 < rawIndices.Count; i += 3)
    {
      faces.Add(3);
      faces.Add(rawIndices[i]);
      faces.Add(rawIndices[i + 1]);
      faces.Add(rawIndices[i + 2]);
    }

    // Coordinates were read as floats and are widened to double here.
    return new DomainMesh
    {
      Vertices = vertexCoords.ToList(),
      Faces = faces
    };
  }
}
