/*
 * Project invitation metadata, selected by "$type": "Project", adding the project name.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class ProjectInvitationMetadata : InvitationMetadata
{
    [JsonPropertyName("projectName")]
    public string ProjectName { get; set; }
}
