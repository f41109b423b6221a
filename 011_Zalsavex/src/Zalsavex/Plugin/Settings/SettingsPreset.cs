/*
 * Pairs an id and a display name with the environment options that Apply copies onto each settings
 * file.
 */
namespace Zalsavex.Plugin.Settings
{
    public class SettingsPreset
    {
        public SettingsPreset(string id, string displayName, SettingsEnvironmentOptions options)
        {
            Id = id;
            DisplayName = displayName;
            Options = options;
        }

    public string Id { get; }

    public string DisplayName { get; }

        public SettingsEnvironmentOptions Options { get; }
    }
}
