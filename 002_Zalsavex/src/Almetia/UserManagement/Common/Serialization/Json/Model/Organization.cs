/*
 * Wire form of an organization. Creator and modifier are plain strings; conversion from the core
 * model puts user display names here when those users are set.
 */
using System;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class Organization
{
    [JsonPropertyName("organizationId")]
    public Guid OrganizationId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; }

    [JsonPropertyName("modifiedAt")]
    public DateTime? ModifiedAt { get; set; }


    [JsonPropertyName("modifiedBy")]
    public string ModifiedBy { get; set; }
}
