/*
 * JSON response shapes returned after creating an invitation, one for each invitation type;
 * InvitationConverter picks the class from the core response subtype and fills InvitationType
 * itself.
 */
namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class ProjectInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    /// <summary>
    /// Holds the enum, unlike the integer InvitationType of the invitation model.
    /// </summary>
    public Almetia.UserManagement.Common.Model.InvitationType InvitationType { get; set; }
    public Guid OrganizationId { get; set; }

    public long ProjectId { get; set; }

}

public class OrganizationAndProjectInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    public Almetia.UserManagement.Common.Model.InvitationType InvitationType { get; set; }
    public Guid OrganizationId { get; set; }

    public long ProjectId { get; set; }
}

public class ProjectAccessRequestInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    public Almetia.UserManagement.Common.Model.InvitationType InvitationType { get; set; }
    public Guid OrganizationId { get; set; }

    public long ProjectId { get; set; }
}

/// <summary>
/// Organization responses carry no ProjectId, unlike the other three.
/// </summary>
public class OrganizationInvitationResponse : IInvitationResponse
{
    public Guid InvitationId { get; set; }
    
    public Almetia.UserManagement.Common.Model.InvitationType InvitationType { get; set; }
    public Guid OrganizationId { get; set; }
}
