/*
 * JSON bodies holding a user setting as a raw JSON document.
 */
using System.Text.Json;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class UserSetting
{
    public JsonDocument PropertyBlob { get; set; }
}

public class UserSettingReplaceRequest
{
    public JsonDocument PropertyBlob { get; set; }
}
