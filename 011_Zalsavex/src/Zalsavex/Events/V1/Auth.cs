/*
 * Defines protobuf enums for access roles at three scopes: global, organization and model. Each
 * one has Unspecified as its zero, unset value. The other numbers are wire identifiers and the
 * OriginalName strings are the JSON names.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  /// <summary>
  /// The numbers are identifiers only. This enum defines no ranking of privilege, so comparing
  /// roles with less-than or greater-than has no meaning here.
  /// </summary>
  public enum GlobalRole {
    [pbr::OriginalName("GLOBAL_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("GLOBAL_ROLE_SUPER_ADMIN")] SuperAdmin = 1,
    [pbr::OriginalName("GLOBAL_ROLE_GLOBAL_ADMIN")] GlobalAdmin = 2,
    [pbr::OriginalName("GLOBAL_ROLE_SUPPORT")] Support = 3,
    [pbr::OriginalName("GLOBAL_ROLE_SUBSCRIBED_MEMBER")] SubscribedMember = 4,
  }

  public enum ModelRole {
    [pbr::OriginalName("MODEL_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("MODEL_ROLE_OWNER")] Owner = 1,
    [pbr::OriginalName("MODEL_ROLE_EDITOR")] Editor = 2,
    [pbr::OriginalName("MODEL_ROLE_VIEWER")] Viewer = 3,
  }

  public enum OrganizationRole {
    [pbr::OriginalName("ORGANIZATION_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ORGANIZATION_ROLE_ADMIN")] Admin = 1,
    [pbr::OriginalName("ORGANIZATION_ROLE_MEMBER")] Member = 2,
    [pbr::OriginalName("ORGANIZATION_ROLE_GUEST")] Guest = 3,
  }

}

#endregion Designer generated code
