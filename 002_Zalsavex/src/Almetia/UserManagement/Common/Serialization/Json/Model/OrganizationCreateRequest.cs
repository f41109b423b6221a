/*
 * Request body for creating an organization; only the name is accepted.
 */
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class OrganizationCreateRequest
{
    [JsonPropertyName("name")] public string Name { get; set; }

}
