/*
 * Translates invitations between the core model and the JSON model in both directions, and turns
 * core invitation responses into their JSON form. The two invitation overloads mirror each other.
 * Metadata is rebuilt field by field after matching its concrete subclass, and then the other
 * fields are copied, with the type moved between enum and integer. Only the JSON-to-core direction
 * normalizes the invitee e-mail.
 */
using System;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Model;

namespace Almetia.UserManagement.Common.Serialization.Json.Converter;

public static class InvitationConverter
{
    public static global::Almetia.UserManagement.Common.Serialization.Json.Model.Invitation Convert(Common.Model.Invitation coreModelInvitation)
    {
        // Stays null when the metadata is null or is neither known subclass, so the result then
        // carries no metadata instead of failing.
        Json.Model.InvitationMetadata metadata = null;
        
        // Convert metadata based on type
        if (coreModelInvitation.Metadata is Common.Model.OrganizationInvitationMetadata orgMeta)
        {
            // A new object is built because core and JSON metadata are separate class hierarchies
            // with the same fields.
            metadata = new Json.Model.OrganizationInvitationMetadata
            {
                InviterName = orgMeta.InviterName,
                OrganizationName = orgMeta.OrganizationName,
                AcceptUrl = orgMeta.AcceptUrl,
                DeclineUrl = orgMeta.DeclineUrl
            };
        }
        else if (coreModelInvitation.Metadata is Common.Model.ProjectInvitationMetadata projectMeta)
        {   
            metadata = new Json.Model.ProjectInvitationMetadata
            {
                InviterName = projectMeta.InviterName,
                OrganizationName = projectMeta.OrganizationName,
                ProjectName = projectMeta.ProjectName,
                AcceptUrl = projectMeta.AcceptUrl,
                DeclineUrl = projectMeta.DeclineUrl
            };
        }
        
        // InvitationType is written as its integer value, while Status keeps the shared enum type.
        return new Json.Model.Invitation
        {
            InvitationId = coreModelInvitation.InvitationId,
            InviterUserId = coreModelInvitation.InviterUserId,
            InviteeEmail = coreModelInvitation.InviteeEmail,
            OrganizationId = coreModelInvitation.OrganizationId,
            ProjectId = coreModelInvitation.ProjectId,
            Role = coreModelInvitation.Role,
            InvitationType = (int)coreModelInvitation.InvitationType,
            Status = coreModelInvitation.Status,
            Metadata = metadata,
            ExpiresAt = coreModelInvitation.ExpiresAt,
            CreatedAt = coreModelInvitation.CreatedAt,
            UpdatedAt = coreModelInvitation.UpdatedAt
        };
    }

    /// <summary>
    /// Reverse of the overload above. InviteeEmail must not be null, because it is lowercased and
    /// trimmed without a check.
    /// </summary>
    public static Common.Model.Invitation Convert(global::Almetia.UserManagement.Common.Serialization.Json.Model.Invitation jsonModelInvitation)
    {
        Common.Model.InvitationMetadata metadata = null;
        
        // Convert metadata based on type
        if (jsonModelInvitation.Metadata is Json.Model.OrganizationInvitationMetadata orgMeta)
        {
            metadata = new Common.Model.OrganizationInvitationMetadata
            {
                InviterName = orgMeta.InviterName,
                OrganizationName = orgMeta.OrganizationName,
                AcceptUrl = orgMeta.AcceptUrl,
                DeclineUrl = orgMeta.DeclineUrl
            };
        }
        else if (jsonModelInvitation.Metadata is Json.Model.ProjectInvitationMetadata projectMeta)
        {   
            metadata = new Common.Model.ProjectInvitationMetadata
            {
                InviterName = projectMeta.InviterName,
                OrganizationName = projectMeta.OrganizationName,
                ProjectName = projectMeta.ProjectName,
                AcceptUrl = projectMeta.AcceptUrl,
                DeclineUrl = projectMeta.DeclineUrl
            };
        }
        
        return new Common.Model.Invitation(
            jsonModelInvitation.InvitationId,
            jsonModelInvitation.InviterUserId,
            jsonModelInvitation.InviteeEmail.ToLowerInvariant().Trim(),
            jsonModelInvitation.OrganizationId,
            jsonModelInvitation.ProjectId,
            jsonModelInvitation.Role,
            (Common.Model.InvitationType)jsonModelInvitation.InvitationType,
            jsonModelInvitation.Status,
            metadata,
            jsonModelInvitation.ExpiresAt,
            jsonModelInvitation.CreatedAt,
            jsonModelInvitation.UpdatedAt
        );
    }

    /// <summary>
    /// Maps a core invitation response to its JSON counterpart and fills in the InvitationType,
    /// which the core response classes do not hold.
    /// </summary>
    public static Json.Model.IInvitationResponse Convert(Common.Model.IInvitationResponse invitation)
    {
        // The branch is picked by runtime type. An organization response yields type Organization,
        // and a project response yields type Project plus its project ID. Any other type,
        // including null, throws InvalidOperationException.
        return invitation switch
        {
            global::Almetia.UserManagement.Common.Model.OrganizationInvitationResponse orgInvitation => 
                new Json.Model.OrganizationInvitationResponse
                {
                    InvitationId = orgInvitation.InvitationId,
                    InvitationType = Common.Model.InvitationType.Organization,
                    OrganizationId = orgInvitation.OrganizationId
                },
            global::Almetia.UserManagement.Common.Model.ProjectInvitationResponse projectInvitation => 
                new Json.Model.ProjectInvitationResponse
                {
                    InvitationId = projectInvitation.InvitationId,
                    InvitationType = Common.Model.InvitationType.Project,
                    OrganizationId = projectInvitation.OrganizationId,
                    ProjectId = projectInvitation.ProjectId
                },
            _ => throw new InvalidOperationException("Unsupported invitation response type.")
        };
    }

}
