/*
 * Translates invitations between the core model and the JSON model. Convert for an invitation maps
 * each field and rebuilds the metadata by matching its concrete subtype; the reverse Convert does
 * the same and also normalizes the invitee email. ConvertToPreview builds a reduced view with a
 * masked email and names taken from the metadata. A separate Convert turns core invitation
 * response subtypes into JSON response objects stamped with their invitation type.
 */
using Almetia.UserManagement.Common.Model;
using CoreInvitation = Almetia.UserManagement.Common.Model.Invitation;
using JsonInvitationMetadata = Almetia.UserManagement.Common.Serialization.Json.Model.InvitationMetadata;
using CoreInvitationResponse = Almetia.UserManagement.Common.Model.IInvitationResponse;
using JsonInvitation = Almetia.UserManagement.Common.Serialization.Json.Model.Invitation;
using JsonInvitationPreview = Almetia.UserManagement.Common.Serialization.Json.Model.InvitationPreview;
using JsonInvitationResponse = Almetia.UserManagement.Common.Serialization.Json.Model.IInvitationResponse;
using JsonOrganizationAndProjectInvitationMetadata = Almetia.UserManagement.Common.Serialization.Json.Model.OrganizationAndProjectInvitationMetadata;
using JsonOrganizationAndProjectInvitationResponse = Almetia.UserManagement.Common.Serialization.Json.Model.OrganizationAndProjectInvitationResponse;
using JsonOrganizationInvitationMetadata = Almetia.UserManagement.Common.Serialization.Json.Model.OrganizationInvitationMetadata;
using JsonOrganizationInvitationResponse = Almetia.UserManagement.Common.Serialization.Json.Model.OrganizationInvitationResponse;
using JsonProjectAccessRequestInvitationResponse = Almetia.UserManagement.Common.Serialization.Json.Model.ProjectAccessRequestInvitationResponse;
using JsonProjectInvitationMetadata = Almetia.UserManagement.Common.Serialization.Json.Model.ProjectInvitationMetadata;
using JsonProjectInvitationResponse = Almetia.UserManagement.Common.Serialization.Json.Model.ProjectInvitationResponse;

namespace Almetia.UserManagement.Common.Serialization.Json.Converter;

/// <summary>
/// Static mapping helpers; no method keeps data between calls.
/// </summary>
public static class InvitationConverter
{
    public static JsonInvitation Convert(CoreInvitation coreModelInvitation)
    {
        // Only the organization, project and combined subtypes have arms. Null metadata and any
        // other subtype, including access-request metadata, fall to the discard and yield null.
        // The subtypes do not derive from one another, so the order of the arms does not change
        // the result.
        JsonInvitationMetadata? jsonModelInvitationMetadata = coreModelInvitation.Metadata switch
        {
            OrganizationInvitationMetadata organizationInvitationMetadata =>
                new JsonOrganizationInvitationMetadata
                {
                    InviterName = organizationInvitationMetadata.InviterName,
                    OrganizationName = organizationInvitationMetadata.OrganizationName,
                    AcceptUrl = organizationInvitationMetadata.AcceptUrl,
                    DeclineUrl = organizationInvitationMetadata.DeclineUrl
                },
            ProjectInvitationMetadata projectInvitationMetadata =>
                new JsonProjectInvitationMetadata
                {
                    InviterName = projectInvitationMetadata.InviterName,
                    OrganizationName = projectInvitationMetadata.OrganizationName,
                    ProjectName = projectInvitationMetadata.ProjectName,
                    AcceptUrl = projectInvitationMetadata.AcceptUrl,
                    DeclineUrl = projectInvitationMetadata.DeclineUrl
                },
            OrganizationAndProjectInvitationMetadata organizationAndProjectInvitationMetadata =>
                new JsonOrganizationAndProjectInvitationMetadata
                {
                    InviterName = organizationAndProjectInvitationMetadata.InviterName,
                    OrganizationName = organizationAndProjectInvitationMetadata.OrganizationName,
                    ProjectName = organizationAndProjectInvitationMetadata.ProjectName,
                    AcceptUrl = organizationAndProjectInvitationMetadata.AcceptUrl,
                    DeclineUrl = organizationAndProjectInvitationMetadata.DeclineUrl
                },
            _ => null
        };
        // InvitationType is stored as its integer value, while Status keeps the shared enum type;
        // UserExists is not set here and stays null.
        var jsonModelInvitation = new JsonInvitation
        {
            InvitationId = coreModelInvitation.InvitationId,
            InviterUserId = coreModelInvitation.InviterUserId,
            InviteeEmail = coreModelInvitation.InviteeEmail,
            OrganizationId = coreModelInvitation.OrganizationId,
            ProjectId = coreModelInvitation.ProjectId,
            Role = coreModelInvitation.Role,
            ProjectRole = coreModelInvitation.ProjectRole,
            InvitationType = (int)coreModelInvitation.InvitationType,
            Status = coreModelInvitation.Status,
            Metadata = jsonModelInvitationMetadata,
            ExpiresAt = coreModelInvitation.ExpiresAt,
            CreatedAt = coreModelInvitation.CreatedAt,
            UpdatedAt = coreModelInvitation.UpdatedAt
        };
        
        return jsonModelInvitation;
    }

    /// <summary>
    /// Builds a view that leaves out the full email, the inviter, organization and project ids, the
    /// links, and every timestamp except expiry.
    /// </summary>
    public static JsonInvitationPreview ConvertToPreview(CoreInvitation coreModelInvitation)
    {
        // With no metadata, the inviter and organization names fall back to empty strings,
        // matching the preview's non-null defaults.
        string inviterName = coreModelInvitation.Metadata?.InviterName ?? string.Empty;
        string organizationName = coreModelInvitation.Metadata?.OrganizationName ?? string.Empty;
        // ProjectName comes from any metadata that implements IProjectNamedInvitationMetadata,
        // which covers the project, combined and access-request subtypes; organization-only or
        // absent metadata gives null.
        string? projectName = coreModelInvitation.Metadata is IProjectNamedInvitationMetadata projectMetadata
            ? projectMetadata.ProjectName
            : null;

        return new JsonInvitationPreview
        {
            InvitationId = coreModelInvitation.InvitationId,
            InviteeEmailMasked = MaskEmail(coreModelInvitation.InviteeEmail),
            InviterName = inviterName,
            OrganizationName = organizationName,
            ProjectName = projectName,
            Role = coreModelInvitation.Role,
            ProjectRole = coreModelInvitation.ProjectRole,
            InvitationType = (int)coreModelInvitation.InvitationType,
            Status = coreModelInvitation.Status,
            ExpiresAt = coreModelInvitation.ExpiresAt
        };
    }

    private static string MaskEmail(string email)
    {
        // Null and empty input both give an empty string rather than a mask.
        if (string.IsNullOrEmpty(email))
            return string.Empty;

        int atIndex = email.IndexOf('@');
        // IndexOf returns -1 when there is no '@' and 0 when the text starts with one; both cases
        // return "***", so none of the input is shown.
        if (atIndex <= 0)
            return "***";

        // The first '@' is used, so everything after it is kept, including any later '@'; the
        // masked part is always three asterisks, whatever the length of the local part.
        return $"{email[0]}***{email[atIndex..]}";
    }

    /// <summary>
    /// JSON to core; the integer invitation type is passed on, and the core constructor casts it.
    /// </summary>
    public static CoreInvitation Convert(JsonInvitation jsonModelInvitation)
    {
        // As in the other direction, null and unmatched subtypes, including the JSON
        // access-request metadata, map to null metadata.
        InvitationMetadata? coreModelInvitationMetadata = jsonModelInvitation.Metadata switch
        {
            JsonOrganizationInvitationMetadata organizationInvitationMetadata =>
                new OrganizationInvitationMetadata
                {
                    InviterName = organizationInvitationMetadata.InviterName,
                    OrganizationName = organizationInvitationMetadata.OrganizationName,
                    AcceptUrl = organizationInvitationMetadata.AcceptUrl,
                    DeclineUrl = organizationInvitationMetadata.DeclineUrl
                },
            JsonOrganizationAndProjectInvitationMetadata organizationAndProjectInvitationMetadata =>
                new OrganizationAndProjectInvitationMetadata
                {
                    InviterName = organizationAndProjectInvitationMetadata.InviterName,
                    OrganizationName = organizationAndProjectInvitationMetadata.OrganizationName,
                    ProjectName = organizationAndProjectInvitationMetadata.ProjectName,
                    AcceptUrl = organizationAndProjectInvitationMetadata.AcceptUrl,
                    DeclineUrl = organizationAndProjectInvitationMetadata.DeclineUrl
                },
            JsonProjectInvitationMetadata projectInvitationMetadata =>
                new ProjectInvitationMetadata
                {
                    InviterName = projectInvitationMetadata.InviterName,
                    OrganizationName = projectInvitationMetadata.OrganizationName,
                    ProjectName = projectInvitationMetadata.ProjectName,
                    AcceptUrl = projectInvitationMetadata.AcceptUrl,
                    DeclineUrl = projectInvitationMetadata.DeclineUrl
                },
            _ => null
        };
        // The invitee email is lowercased with the invariant culture and then trimmed, and a null
        // email becomes an empty string, so this path never gives the core record a null email.
        var coreModelUser = new CoreInvitation(
            jsonModelInvitation.InvitationId,
            jsonModelInvitation.InviterUserId,
            jsonModelInvitation.InviteeEmail?.ToLowerInvariant().Trim() ?? string.Empty,
            jsonModelInvitation.OrganizationId,
            jsonModelInvitation.ProjectId,
            jsonModelInvitation.Role,
            jsonModelInvitation.ProjectRole,
            jsonModelInvitation.InvitationType,
            jsonModelInvitation.Status,
            coreModelInvitationMetadata,
            jsonModelInvitation.ExpiresAt,
            jsonModelInvitation.CreatedAt,
            jsonModelInvitation.UpdatedAt
        );

        return coreModelUser;
    }

    /// <summary>
    /// Builds the JSON response for a core response subtype and sets InvitationType from the
    /// matched subtype rather than from any field of the input. The discard arm also matches null,
    /// so a null argument throws InvalidOperationException, just as an unknown subtype does.
    /// </summary>
    public static JsonInvitationResponse Convert(CoreInvitationResponse invitation)
    {
        return invitation switch
        {
            OrganizationInvitationResponse orgInvitation => new JsonOrganizationInvitationResponse
            {
                InvitationId = orgInvitation.InvitationId,
                InvitationType = InvitationType.Organization,
                OrganizationId = orgInvitation.OrganizationId
            },
            ProjectInvitationResponse projInvitation => new JsonProjectInvitationResponse
            {
                InvitationId = projInvitation.InvitationId,
                InvitationType = InvitationType.Project,
                OrganizationId = projInvitation.OrganizationId,
                ProjectId = projInvitation.ProjectId
            },
            OrganizationAndProjectInvitationResponse orgAndProjInvitation => new JsonOrganizationAndProjectInvitationResponse
            {
                InvitationId = orgAndProjInvitation.InvitationId,
                InvitationType = InvitationType.OrganizationAndProject,
                OrganizationId = orgAndProjInvitation.OrganizationId,
                ProjectId = orgAndProjInvitation.ProjectId
            },
            ProjectAccessRequestInvitationResponse projAccessRequestInvitation => new JsonProjectAccessRequestInvitationResponse
            {
                InvitationId = projAccessRequestInvitation.InvitationId,
                InvitationType = InvitationType.ProjectAccessRequest,
                OrganizationId = projAccessRequestInvitation.OrganizationId,
                ProjectId = projAccessRequestInvitation.ProjectId
            },
            _ => throw new InvalidOperationException("Unsupported invitation response type.")
        };
    }
}
