/*
 * Common fields shown with an invitation, tagged for System.Text.Json by a "$type" property whose
 * value "Organization" or "Project" picks the concrete subclass when the metadata is written or
 * read.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Model;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(OrganizationInvitationMetadata), "Organization")]
[JsonDerivedType(typeof(ProjectInvitationMetadata), "Project")]
public abstract class InvitationMetadata
{
    [JsonPropertyName("inviterName")] public string InviterName { get; set; }

    [JsonPropertyName("organizationName")] public string OrganizationName { get; set; }

    [JsonPropertyName("acceptUrl")] public string AcceptUrl { get; set; }

    [JsonPropertyName("declineUrl")] public string DeclineUrl { get; set; }
}
