namespace Zalsavex.Plugin.Core.Models.UserSettings;

/// <summary>
/// The body of GET/PUT /v1/user/settings: the settings travel as one property blob.
/// </summary>
public class UserSettingsRequest
{
    public UserSettings? PropertyBlob { get; set; }
}
