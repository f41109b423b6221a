/*
 * Wire form of a project invitation response, which always includes a project ID.
 * InvitationConverter fills it from the core response and sets InvitationType to Project, a field
 * the core class lacks.
 */
using System;
using System.Text.Json.Serialization;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class ProjectInvitationResponse : IInvitationResponse
{
    [JsonPropertyName("invitationId")]
    public Guid InvitationId { get; set; }

    [JsonPropertyName("invitationType")]
    public InvitationType InvitationType { get; set; }

    [JsonPropertyName("organizationId")]
    public Guid OrganizationId { get; set; }

    [JsonPropertyName("projectId")]
    public long ProjectId { get; set; }
}
