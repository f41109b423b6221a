/*
 * JSON shape of an invitation, with the type as an integer and the metadata as the polymorphic
 * JSON metadata type.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public sealed class Invitation
{
    public Guid InvitationId { get; set; }
    public Guid InviterUserId { get; set; }
    public string InviteeEmail { get; set; }
    public Guid OrganizationId { get; set; }
    public long? ProjectId { get; set; }
    public int? Role { get; set; }
    public int? ProjectRole { get; set; }
    public int InvitationType { get; set; }
    public Almetia.UserManagement.Common.Model.InvitationStatus Status { get; set; }
    public InvitationMetadata Metadata { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Left out of serialized output when null; InvitationConverter does not set it, so it stays
    /// out unless a caller fills it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UserExists { get; set; }
}
