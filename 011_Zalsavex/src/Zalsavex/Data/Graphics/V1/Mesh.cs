/*
 * Defines protobuf enums that describe mesh buffers: the numeric type of vertex attributes, which
 * attribute a buffer holds, how its data is encoded, the index width and the primitive topology.
 * Each number is the value written to the wire and each OriginalName string is the name used in
 * JSON text. Zero is what an unset field reads back as in every enum here.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Graphics.V1 {

  /// <summary>
  /// For example, Float32 is sent as 7 and appears in JSON as ATTRIBUTE_DATA_TYPE_FLOAT32.
  /// </summary>
  public enum AttributeDataType {
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT8")] Int8 = 1,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT8")] Uint8 = 2,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT16")] Int16 = 3,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT16")] Uint16 = 4,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT32")] Int32 = 5,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT32")] Uint32 = 6,
    [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_FLOAT32")] Float32 = 7,
  }

  public enum AttributeId {
    [pbr::OriginalName("ATTRIBUTE_ID_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ATTRIBUTE_ID_POSITION")] Position = 1,
    [pbr::OriginalName("ATTRIBUTE_ID_NORMAL")] Normal = 2,
    [pbr::OriginalName("ATTRIBUTE_ID_UV")] Uv = 3,
    [pbr::OriginalName("ATTRIBUTE_ID_UV_1")] Uv1 = 4,
    [pbr::OriginalName("ATTRIBUTE_ID_COLOR")] Color = 5,
  }

  public enum Encoding {
    [pbr::OriginalName("ENCODING_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ENCODING_UNENCODED")] Unencoded = 1,
    [pbr::OriginalName("ENCODING_DRACO")] Draco = 2,
  }

  /// <summary>
  /// An unset index type reads as Unspecified (0), which names neither of the two widths.
  /// </summary>
  public enum IndexDataType {
    [pbr::OriginalName("INDEX_DATA_TYPE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("INDEX_DATA_TYPE_UINT16")] Uint16 = 1,
    [pbr::OriginalName("INDEX_DATA_TYPE_UINT32")] Uint32 = 2,
  }

  /// <summary>
  /// Topology numbers run from 1 to 5 with no gaps. Any other number read from the wire is kept as
  /// an unnamed integer value instead of failing.
  /// </summary>
  public enum Topology {
    [pbr::OriginalName("TOPOLOGY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("TOPOLOGY_POINTS")] Points = 1,
    [pbr::OriginalName("TOPOLOGY_LINES")] Lines = 2,
    [pbr::OriginalName("TOPOLOGY_LINE_STRIP")] LineStrip = 3,
    [pbr::OriginalName("TOPOLOGY_TRIANGLES")] Triangles = 4,
    [pbr::OriginalName("TOPOLOGY_TRIANGLE_STRIP")] TriangleStrip = 5,
  }

}

#endregion Designer generated code
