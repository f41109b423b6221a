/*
 * Decides from remote user settings whether an update is needed and outputs the plugin settings to
 * use.
 */
namespace Zalsavex.Plugin.Core.Models.UserSettings
{
    internal interface IUpdateUserSettings
    {
        bool UpdateRequired(UserSettings remote, out PluginSettings pluginSettings);
    }
}
