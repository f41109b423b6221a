/*
 * Wraps a user's settings as a JsonDocument, which can be replaced through its setter.
 */
using System.Text.Json;

namespace Almetia.UserManagement.Common.Model;

public class UserSetting : IUserSetting
{
    public UserSetting(JsonDocument propertyBlob)
    {
        PropertyBlob = propertyBlob;
    }
    public JsonDocument PropertyBlob { get; set; }
}
