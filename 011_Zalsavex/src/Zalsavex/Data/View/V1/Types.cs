/*
 * Defines protobuf enums for views: whether an elevation-style view is an elevation or a section,
 * and the kind of view. The numbers are wire values and the OriginalName strings are JSON names.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.View.V1 {

  public enum ElevationRole {
    [pbr::OriginalName("ELEVATION_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ELEVATION_ROLE_ELEVATION")] Elevation = 1,
    [pbr::OriginalName("ELEVATION_ROLE_SECTION")] Section = 2,
  }

  public enum ViewKind {
    [pbr::OriginalName("VIEW_KIND_UNSPECIFIED")] Unspecified = 0,
    /// <summary>
    /// The member is named _3D because a C# identifier cannot begin with a digit. Its JSON name is
    /// still VIEW_KIND_3D.
    /// </summary>
    [pbr::OriginalName("VIEW_KIND_3D")] _3D = 1,
    [pbr::OriginalName("VIEW_KIND_PLAN")] Plan = 2,
    /// <summary>
    /// No member uses 3, so a wire value of 3 parses to an unnamed ViewKind value.
    /// </summary>
    [pbr::OriginalName("VIEW_KIND_ELEVATION")] Elevation = 4,
    [pbr::OriginalName("VIEW_KIND_CALLOUT")] Callout = 5,
    [pbr::OriginalName("VIEW_KIND_DRAFTING")] Drafting = 6,
    [pbr::OriginalName("VIEW_KIND_RCP")] Rcp = 7,
  }

}

#endregion Designer generated code
