/*
 * Wraps a user's settings as a JsonDocument, keeping the very document passed in rather than a
 * copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Model;

public class UserSetting : IUserSetting
{
    public UserSetting(JsonDocument propertyBlob)
    {
        PropertyBlob = propertyBlob;
    }

    [JsonInclude]
    public JsonDocument PropertyBlob { get; set; }
}
