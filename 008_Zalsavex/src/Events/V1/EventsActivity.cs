#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

#region Enums
/// <summary>
/// A global role is unrelated to an instance level role, such as Organization Admin. A global role has
/// some cross-cutting universal applicability.
/// </summary>
public enum GlobalRole {
  /// <summary>
  /// The global role is unknown or unspecified.
  /// </summary>
  [pbr::OriginalName("GLOBAL_ROLE_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// A super admin user has full access to all resources within a platform deployment.
  /// </summary>
  [pbr::OriginalName("GLOBAL_ROLE_SUPER_ADMIN")] SuperAdmin = 1,
  /// <summary>
  /// A global admin user has the ability to manage organizations, projects, and other
  /// resources within the platform.
  /// Note this role includes some sensitive capabilities. For example, a global admin
  /// user can claim organizational ownership of projects at the platform level.
  /// </summary>
  [pbr::OriginalName("GLOBAL_ROLE_GLOBAL_ADMIN")] GlobalAdmin = 2,
  /// <summary>
  /// A global support role is primarily for employees working in support or
  /// troubleshooting capacities with full read access.
  /// </summary>
  [pbr::OriginalName("GLOBAL_ROLE_SUPPORT")] Support = 3,
  /// <summary>
  /// Global role granted automatically to members with an active platform subscription.
  /// This role is view-only, for personal sandbox projects.
  /// </summary>
  [pbr::OriginalName("GLOBAL_ROLE_SUBSCRIBED_MEMBER")] SubscribedMember = 4,
}

/// <summary>
/// Describes the level of access a user has to a model after it was discovered.
/// </summary>
public enum ModelRole {
  /// <summary>
  /// The role is unknown or unspecified.
  /// </summary>
  [pbr::OriginalName("MODEL_ROLE_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// Owner of the model, who can read and edit model settings.
  /// </summary>
  [pbr::OriginalName("MODEL_ROLE_OWNER")] Owner = 1,
  /// <summary>
  /// Editor of the model.
  /// </summary>
  [pbr::OriginalName("MODEL_ROLE_EDITOR")] Editor = 2,
  /// <summary>
  /// Viewer of the model, who has read-only access.
  /// </summary>
  [pbr::OriginalName("MODEL_ROLE_VIEWER")] Viewer = 3,
}

/// <summary>
/// Each role enum numbers its values on its own. Member is 2 here, while 2 in ProjectRole is
/// Editor, so never cast one role enum to another.
/// </summary>
public enum OrganizationRole {
  [pbr::OriginalName("ORGANIZATION_ROLE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("ORGANIZATION_ROLE_ADMIN")] Admin = 1,
  [pbr::OriginalName("ORGANIZATION_ROLE_MEMBER")] Member = 2,
  [pbr::OriginalName("ORGANIZATION_ROLE_GUEST")] Guest = 3,
}

/// <summary>
/// Values 1 to 5 name distinct roles. ProjectRole.Viewer is 4, which ModelRole has no member for.
/// Nothing here makes a higher number mean more or less access, so do not compare roles with &lt;
/// or &gt;.
/// </summary>
public enum ProjectRole {
  [pbr::OriginalName("PROJECT_ROLE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("PROJECT_ROLE_OWNER")] Owner = 1,
  [pbr::OriginalName("PROJECT_ROLE_EDITOR")] Editor = 2,
  [pbr::OriginalName("PROJECT_ROLE_REVIEWER")] Reviewer = 3,
  [pbr::OriginalName("PROJECT_ROLE_VIEWER")] Viewer = 4,
  [pbr::OriginalName("PROJECT_ROLE_ORGANIZATION")] Organization = 5,
}

#endregion

}

#endregion Designer generated code
