/*
 * Core result of creating an organization invitation, carrying its identifiers.
 */
namespace Almetia.UserManagement.Common.Model;

public class OrganizationInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    public Guid OrganizationId { get; set; }
}
