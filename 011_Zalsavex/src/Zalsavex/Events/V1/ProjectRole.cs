/*
 * Lists project roles as a protobuf enum with wire numbers 0 to 5. Zero means unset, and the
 * OriginalName strings are the JSON text.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  public enum ProjectRole {
    [pbr::OriginalName("PROJECT_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PROJECT_ROLE_OWNER")] Owner = 1,
    [pbr::OriginalName("PROJECT_ROLE_EDITOR")] Editor = 2,
    [pbr::OriginalName("PROJECT_ROLE_REVIEWER")] Reviewer = 3,
    [pbr::OriginalName("PROJECT_ROLE_VIEWER")] Viewer = 4,
    /// <summary>
    /// For example, Reviewer is sent as 3 and appears in JSON as PROJECT_ROLE_REVIEWER.
    /// </summary>
    [pbr::OriginalName("PROJECT_ROLE_ORGANIZATION")] Organization = 5,
  }

}

#endregion Designer generated code
