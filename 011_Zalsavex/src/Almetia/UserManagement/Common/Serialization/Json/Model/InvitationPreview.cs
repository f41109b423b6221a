/*
 * Reduced JSON view of an invitation, built by InvitationConverter.ConvertToPreview, with the
 * invitee email masked.
 */
namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public sealed class InvitationPreview
{
    public Guid InvitationId { get; set; }

    /// <summary>
    /// These string fields start empty, so they stay non-null even when no value is assigned; only
    /// ProjectName may be null.
    /// </summary>
    public string InviteeEmailMasked { get; set; } = string.Empty;

    public string InviterName { get; set; } = string.Empty;

    public string OrganizationName { get; set; } = string.Empty;

    public string? ProjectName { get; set; }
    public int? Role { get; set; }
    public int? ProjectRole { get; set; }
    public int InvitationType { get; set; }

    public Almetia.UserManagement.Common.Model.InvitationStatus Status { get; set; }

    public DateTime ExpiresAt { get; set; }
}
