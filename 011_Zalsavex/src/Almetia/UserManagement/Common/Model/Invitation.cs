/*
 * Core invitation record, filled entirely through its constructor; the status, type, expiry and
 * inviter stay settable afterwards, while the other fields are fixed.
 */
namespace Almetia.UserManagement.Common.Model;

public sealed class Invitation
{
    public Invitation(
        Guid invitationId,
        Guid inviterUserId,
        string inviteeEmail,
        Guid organizationId,
        long? projectId,
        int? role,
        int? projectRole,
        int invitationType,
        InvitationStatus status,
        InvitationMetadata? metadata,
        DateTime expiresAt,
        DateTime createdAt,
        DateTime updatedAt)
    {
        InvitationId = invitationId;
        InviterUserId = inviterUserId;
        InviteeEmail = inviteeEmail;
        OrganizationId = organizationId;
        ProjectId = projectId;
        // The integer type is cast straight to the enum with no range check, so an undefined value
        // is stored as is; InvitationConverter passes the JSON integer here.
        InvitationType = (InvitationType)invitationType;
        Role = role;
        ProjectRole = projectRole;
        Status = status;
        Metadata = metadata;
        ExpiresAt = expiresAt;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
    }

    public Guid InvitationId { get; }
    public Guid InviterUserId { get; set; }
    public string InviteeEmail { get; }
    public Guid OrganizationId { get; }
    public long? ProjectId { get; }
    public int? Role { get; }
    public int? ProjectRole { get; }
    public InvitationType InvitationType { get; set; }
    public InvitationStatus Status { get; set; }
    /// <summary>
    /// InvitationConverter leaves this null when the JSON metadata is absent or is a subtype it
    /// does not map.
    /// </summary>
    public InvitationMetadata? Metadata { get; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; }
    public DateTime UpdatedAt { get; }
}
