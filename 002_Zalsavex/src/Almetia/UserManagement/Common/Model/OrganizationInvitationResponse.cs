/*
 * Result of an organization invitation, carrying only the invitation and organization IDs.
 */
using System;

namespace Almetia.UserManagement.Common.Model;

public class OrganizationInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    public Guid OrganizationId { get; set; }
}
