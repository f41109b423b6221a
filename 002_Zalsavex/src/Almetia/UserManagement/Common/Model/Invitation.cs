/*
 * Holds one invitation in the core model: who invited which e-mail address into an organization,
 * and optionally a project, with what role. Identity, addressee, role, metadata and creation and
 * update times are fixed by the constructor. Type, status and expiry stay settable, so they can be
 * changed on the same instance. InvitationConverter builds this class from the JSON model and
 * converts it back.
 */
using System;
using Almetia.UserManagement.Common.Serialization.Json.Converter;

namespace Almetia.UserManagement.Common.Model;

public sealed class Invitation
{
    /// <summary>
    /// Stores every argument as given without checks; role comes before invitationType in this
    /// parameter list.
    /// </summary>
    public Invitation(
        Guid invitationId,
        Guid inviterUserId,
        string inviteeEmail,
        Guid organizationId,
        long? projectId,
        int role,
        InvitationType invitationType,
        InvitationStatus status,
        InvitationMetadata metadata,
        DateTime expiresAt,
        DateTime createdAt,
        DateTime updatedAt)
    {
        InvitationId = invitationId;
        InviterUserId = inviterUserId;
        InviteeEmail = inviteeEmail;
        OrganizationId = organizationId;
        ProjectId = projectId;
        InvitationType = invitationType;
        Role = role;
        Status = status;
        Metadata = metadata;
        ExpiresAt = expiresAt;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
    }

    public Guid InvitationId { get; }
    public Guid InviterUserId { get; }
    public string InviteeEmail { get; }
    public Guid OrganizationId { get; }
    public long? ProjectId { get; }
    public int Role { get; }
    public InvitationType InvitationType { get; set; }
    public InvitationStatus Status { get; set; }
    public InvitationMetadata Metadata { get; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; }
    public DateTime UpdatedAt { get; }
}
