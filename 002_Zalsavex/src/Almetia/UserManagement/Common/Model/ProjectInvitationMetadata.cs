/*
 * Project invitation metadata, adding the project name under "projectName".
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Model;

public class ProjectInvitationMetadata : InvitationMetadata
{
    [JsonPropertyName("projectName")] public string ProjectName { get; set; }
}
