#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Graphics.V1 {

#region Enums
/// <summary>
/// Sets the bytes per index: 2 for Uint16 and 4 for Uint32. A Uint16 buffer can reach only vertices
/// 0 to 65,535.
/// </summary>
public enum IndexDataType {
  /// <summary>
  /// unspecified
  /// </summary>
  [pbr::OriginalName("INDEX_DATA_TYPE_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// 16-bit unsigned integer
  /// </summary>
  [pbr::OriginalName("INDEX_DATA_TYPE_UINT16")] Uint16 = 1,
  /// <summary>
  /// 32-bit unsigned integer
  /// </summary>
  [pbr::OriginalName("INDEX_DATA_TYPE_UINT32")] Uint32 = 2,
}

/// <summary>
/// Primitive counts follow the usual rules. Six vertices make 3 Lines segments or 5 LineStrip
/// segments, and 2 Triangles or 4 TriangleStrip triangles.
/// </summary>
public enum Topology {
  /// <summary>
  /// unspecified
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// utilizes at least the 'Position' attribute
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_POINTS")] Points = 1,
  /// <summary>
  /// utilizes the 'Position' attribute, all attribute vertices are assumed to lie in
  /// immediate succession of one another respectively, the number of vertices must be even
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_LINES")] Lines = 2,
  /// <summary>
  /// utilizes the 'Position' attribute, all attribute vertices are assumed to lie in immediate succession of one another
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_LINE_STRIP")] LineStrip = 3,
  /// <summary>
  /// utilizes the 'Position' attribute, all attribute vertices are assumed to lie in immediate succession of one another
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_TRIANGLES")] Triangles = 4,
  /// <summary>
  /// utilizes the 'Position' attribute, all attribute vertices are assumed to lie in immediate succession of one another
  /// </summary>
  [pbr::OriginalName("TOPOLOGY_TRIANGLE_STRIP")] TriangleStrip = 5,
}

#endregion

}

#endregion Designer generated code
