/*
 * Request body carrying a JSON document under "propertyBlob" to replace a user's settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class UserSettingReplaceRequest
{
    [JsonInclude]
    [JsonPropertyName("propertyBlob")]
    public JsonDocument PropertyBlob { get; set; }
}
