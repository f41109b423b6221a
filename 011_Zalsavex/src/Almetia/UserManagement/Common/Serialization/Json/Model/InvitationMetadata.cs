/*
 * JSON-side invitation metadata, with the same polymorphic shape as the core model.
 * System.Text.Json reads and writes it with the subtype named in a "$type" property taken from the
 * JsonDerivedType labels.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(OrganizationInvitationMetadata), "Organization")]
[JsonDerivedType(typeof(ProjectInvitationMetadata), "Project")]
[JsonDerivedType(typeof(OrganizationAndProjectInvitationMetadata), "OrganizationAndProject")]
[JsonDerivedType(typeof(ProjectAccessRequestInvitationMetadata), "ProjectAccessRequest")]
public abstract class InvitationMetadata
{
    public string InviterName { get; set; }
    public string OrganizationName { get; set; }
    public string AcceptUrl { get; set; }
    public string DeclineUrl { get; set; }
}

public class OrganizationInvitationMetadata : InvitationMetadata;

/// <summary>
/// IProjectNamedInvitationMetadata marks the subtypes that carry a ProjectName.
/// </summary>
public class ProjectInvitationMetadata : InvitationMetadata, IProjectNamedInvitationMetadata
{
    public string ProjectName { get; set; }
}

public class OrganizationAndProjectInvitationMetadata : InvitationMetadata, IProjectNamedInvitationMetadata
{
    public string ProjectName { get; set; }
}

/// <summary>
/// InvitationConverter has no arm for this subtype, so it becomes null metadata on the core side.
/// </summary>
public class ProjectAccessRequestInvitationMetadata : InvitationMetadata, IProjectNamedInvitationMetadata
{
    public string ProjectName { get; set; }
    public string RequesterName { get; set; }
    public string RequesterEmail { get; set; }
    public string OldRole { get; set; }
    public string NewRole { get; set; }
}
