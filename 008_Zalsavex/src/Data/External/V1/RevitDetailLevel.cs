#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.External.V1 {

#region Enums
/// <summary>
/// The possible levels of geometric complexity to show in the graphical representation of a Revit element.
/// </summary>
public enum RevitDetailLevel {
  /// <summary>
  /// Unspecified.
  /// </summary>
  [pbr::OriginalName("REVIT_DETAIL_LEVEL_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// Coarse (least complex)
  /// </summary>
  [pbr::OriginalName("REVIT_DETAIL_LEVEL_COARSE")] Coarse = 1,
  /// <summary>
  /// Medium
  /// </summary>
  [pbr::OriginalName("REVIT_DETAIL_LEVEL_MEDIUM")] Medium = 2,
  /// <summary>
  /// Fine (most complex)
  /// </summary>
  [pbr::OriginalName("REVIT_DETAIL_LEVEL_FINE")] Fine = 3,
  /// <summary>
  /// Undefined
  /// </summary>
  [pbr::OriginalName("REVIT_DETAIL_LEVEL_UNDEFINED")] Undefined = 4,
}

#endregion

}

#endregion Designer generated code
