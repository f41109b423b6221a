/*
 * Decides from remote user settings whether an update is required and returns plugin settings
 * through an out parameter.
 */
namespace Zalsavex.Plugin.Core.Models.UserSettings;

internal interface IUpdateUserSettings
{
    bool UpdateRequired(UserSettings remote, out PluginSettings pluginSettings);
}
