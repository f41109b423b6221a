/*
 * Declares two protobuf enums for views: the kind of view, and the role of an elevation, either a
 * plain elevation or a section.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.View.V1 {

#region Enums
public enum ElevationRole {
  [pbr::OriginalName("ELEVATION_ROLE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("ELEVATION_ROLE_ELEVATION")] Elevation = 1,
  [pbr::OriginalName("ELEVATION_ROLE_SECTION")] Section = 2,
}

public enum ViewKind {
  [pbr::OriginalName("VIEW_KIND_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// C# names cannot start with a digit, hence the leading underscore.
  /// </summary>
  [pbr::OriginalName("VIEW_KIND_3D")] _3D = 1,
  [pbr::OriginalName("VIEW_KIND_PLAN")] Plan = 2,
  /// <summary>
  /// Number 3 has no member; a received 3 still parses and is kept as an unnamed ViewKind value.
  /// </summary>
  [pbr::OriginalName("VIEW_KIND_ELEVATION")] Elevation = 4,
  [pbr::OriginalName("VIEW_KIND_CALLOUT")] Callout = 5,
  [pbr::OriginalName("VIEW_KIND_DRAFTING")] Drafting = 6,
  [pbr::OriginalName("VIEW_KIND_RCP")] Rcp = 7,
}

#endregion

}

#endregion Designer generated code
