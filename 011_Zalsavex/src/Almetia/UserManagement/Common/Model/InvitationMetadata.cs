/*
 * Core-side invitation metadata: a polymorphic base with shared inviter, organization and link
 * fields, and subtypes for organization, project, combined and access-request invitations.
 * System.Text.Json writes and reads the subtype through a "$type" property whose label comes from
 * the JsonDerivedType attributes.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Model;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(OrganizationInvitationMetadata), "Organization")]
[JsonDerivedType(typeof(ProjectInvitationMetadata), "Project")]
[JsonDerivedType(typeof(OrganizationAndProjectInvitationMetadata), "OrganizationAndProject")]
[JsonDerivedType(typeof(ProjectAccessRequestInvitationMetadata), "ProjectAccessRequestInvitation")]
public abstract class InvitationMetadata
{
    public string InviterName { get; set; }
    public string OrganizationName { get; set; }
    public string AcceptUrl { get; set; }
    public string DeclineUrl { get; set; }
}

public class OrganizationInvitationMetadata : InvitationMetadata;

/// <summary>
/// Implementing IProjectNamedInvitationMetadata lets InvitationConverter.ConvertToPreview read
/// ProjectName without knowing the concrete subtype.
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
/// Adds the requester's details and the old and new role, held as text.
/// </summary>
public class ProjectAccessRequestInvitationMetadata : InvitationMetadata, IProjectNamedInvitationMetadata
{
    public string ProjectName { get; set; }
    public string RequesterName { get; set; }
    public string RequesterEmail { get; set; }
    public string OldRole { get; set; }
    public string NewRole { get; set; }   
}
