/*
 * Wire form of invitation metadata. The "$type" value "Organization" or "Project" tells
 * System.Text.Json which subclass to write or create, and InvitationConverter copies each field to
 * the core classes.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(OrganizationInvitationMetadata), "Organization")]
[JsonDerivedType(typeof(ProjectInvitationMetadata), "Project")]
public abstract class InvitationMetadata
{
    [JsonPropertyName("inviterName")]
    public string InviterName { get; set; }

    [JsonPropertyName("organizationName")]
    public string OrganizationName { get; set; }

    [JsonPropertyName("acceptUrl")]
    public string AcceptUrl { get; set; }

    [JsonPropertyName("declineUrl")]
    public string DeclineUrl { get; set; }
}
