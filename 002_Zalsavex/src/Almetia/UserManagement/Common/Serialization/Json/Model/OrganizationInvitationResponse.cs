/*
 * Wire form of an organization invitation response. InvitationConverter fills it from the core
 * response and sets InvitationType to Organization, a field the core class does not have.
 */
using System;
using System.Text.Json.Serialization;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class OrganizationInvitationResponse : IInvitationResponse
{
    [JsonPropertyName("invitationId")]
    public Guid InvitationId { get; set; }

    [JsonPropertyName("invitationType")]
    public InvitationType InvitationType { get; set; }

    [JsonPropertyName("organizationId")]
    public Guid OrganizationId { get; set; }
}
