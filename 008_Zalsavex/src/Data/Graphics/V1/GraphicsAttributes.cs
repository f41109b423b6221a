#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Graphics.V1 {

#region Enums
/// <summary>
/// Each value sets a component width: 1 byte for Int8 and Uint8, 2 for Int16 and Uint16, 4 for
/// Int32, Uint32 and Float32.
/// </summary>
public enum AttributeDataType {
  /// <summary>
  /// unspecified
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// 8-bit signed integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT8")] Int8 = 1,
  /// <summary>
  /// 8-bit unsigned integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT8")] Uint8 = 2,
  /// <summary>
  /// 16-bit signed integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT16")] Int16 = 3,
  /// <summary>
  /// 16-bit unsigned integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT16")] Uint16 = 4,
  /// <summary>
  /// 32-bit signed integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_INT32")] Int32 = 5,
  /// <summary>
  /// 32-bit unsigned integer.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_UINT32")] Uint32 = 6,
  /// <summary>
  /// 32-bit floating point.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_DATA_TYPE_FLOAT32")] Float32 = 7,
}

public enum AttributeId {
  /// <summary>
  /// unspecified
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_ID_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// The Topology kinds all rely on this attribute being present.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_ID_POSITION")] Position = 1,
  [pbr::OriginalName("ATTRIBUTE_ID_NORMAL")] Normal = 2,
  [pbr::OriginalName("ATTRIBUTE_ID_UV")] Uv = 3,
  /// <summary>
  /// The name ends in 1 but the wire value is 4, so do not derive the number from the name.
  /// </summary>
  [pbr::OriginalName("ATTRIBUTE_ID_UV_1")] Uv1 = 4,
  [pbr::OriginalName("ATTRIBUTE_ID_COLOR")] Color = 5,
}

#endregion

}

#endregion Designer generated code
