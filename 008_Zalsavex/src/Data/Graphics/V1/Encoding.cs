/*
 * Declares the protobuf enum for how graphics payloads are encoded: either left raw or compressed
 * with Draco.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Graphics.V1 {

#region Enums
/// <summary>
/// Zero is the proto3 default, so a message that never sets this field reads as Unspecified, not
/// Unencoded.
/// </summary>
public enum Encoding {
  /// <summary>
  /// unspecified
  /// </summary>
  [pbr::OriginalName("ENCODING_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// unencoded
  /// </summary>
  [pbr::OriginalName("ENCODING_UNENCODED")] Unencoded = 1,
  /// <summary>
  /// Draco
  /// https://google.github.io/draco/
  /// </summary>
  [pbr::OriginalName("ENCODING_DRACO")] Draco = 2,
}

#endregion

}

#endregion Designer generated code
