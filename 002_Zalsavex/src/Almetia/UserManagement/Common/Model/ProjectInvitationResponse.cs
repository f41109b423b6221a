/*
 * Result of a project invitation; unlike Invitation.ProjectId, the project ID here cannot be null.
 */
using System;

namespace Almetia.UserManagement.Common.Model;

public class ProjectInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    public Guid OrganizationId { get; set; }
    
    public long ProjectId { get; set; }
}
