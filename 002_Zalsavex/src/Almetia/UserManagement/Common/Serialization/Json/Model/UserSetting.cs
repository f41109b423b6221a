/*
 * Wire form of user settings, holding an arbitrary JSON document under "propertyBlob".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class UserSetting
{
    [JsonInclude]
    [JsonPropertyName("propertyBlob")]
    public JsonDocument PropertyBlob { get; set; }
}
