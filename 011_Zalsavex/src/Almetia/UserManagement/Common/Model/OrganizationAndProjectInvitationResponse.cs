/*
 * Plain settable holder for an invitation response: invitation and organization GUIDs plus a
 * numeric project id.
 */
using System;

namespace Almetia.UserManagement.Common.Model;

public class OrganizationAndProjectInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    public Guid OrganizationId { get; set; }
    public long ProjectId { get; set; }
}
