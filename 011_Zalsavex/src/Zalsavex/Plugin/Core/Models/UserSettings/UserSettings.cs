namespace Zalsavex.Plugin.Core.Models.UserSettings;

/// <summary>
/// The user's settings stored by the server (GET/PUT /v1/user/settings); the plug-ins keep
/// theirs in <see cref="Plugin"/>.
/// </summary>
public class UserSettings
{
    public PluginSettings? Plugin { get; set; }
}
