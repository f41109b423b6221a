/*
 * Wire form of an invitation, with each property under an explicit camelCase JSON name.
 * InvitationConverter maps it to and from the core Invitation, so a new field must be added in
 * both classes and in both converter directions.
 */
using System;
using System.Text.Json.Serialization;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public sealed class Invitation
{
    [JsonPropertyName("invitationId")]
    public Guid InvitationId { get; set; }

    [JsonPropertyName("inviterUserId")]
    public Guid InviterUserId { get; set; }

    [JsonPropertyName("inviteeEmail")]
    public string InviteeEmail { get; set; }

    [JsonPropertyName("organizationId")]
    public Guid OrganizationId { get; set; }

    [JsonPropertyName("projectId")]
    public long? ProjectId { get; set; }

    [JsonPropertyName("role")]
    public int Role { get; set; }
    
    /// <summary>
    /// Sent as a plain integer; the converter casts it to and from the InvitationType enum.
    /// </summary>
    [JsonPropertyName("invitationType")]
    public int InvitationType { get; set; }

    [JsonPropertyName("status")]
    public InvitationStatus Status { get; set; }

    [JsonPropertyName("metadata")]
    public InvitationMetadata Metadata { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTime ExpiresAt { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; }
}
