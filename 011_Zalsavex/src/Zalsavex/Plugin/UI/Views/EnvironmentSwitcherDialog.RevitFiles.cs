using System.Linq;
using Zalsavex.Plugin.Settings;

namespace Zalsavex.Plugin.UI.Views;

public sealed partial class EnvironmentSwitcherDialog
{
    /// <summary>
    /// True when a Revit settings file of the environment (of any environment for null) publishes
    /// room boundaries.
    /// </summary>
    private static bool ResolvePublishRoomsFromRevitFiles(SettingsEnvironmentOptions? options)
    {
        return RevitFiles(options).Any(info => info.PublishRoomBoundaries == true);
    }

    /// <summary>
    /// True when a Revit settings file of the environment (of any environment for null) exports
    /// native geometry.
    /// </summary>
    private static bool ResolveNativeGeometryExportFromRevitFiles(SettingsEnvironmentOptions? options)
    {
        return RevitFiles(options).Any(info => info.NativeGeometryExport == true);
    }

    private static System.Collections.Generic.IEnumerable<SettingsFileInfo> RevitFiles(SettingsEnvironmentOptions? options)
    {
        return TryFindAll().Where(info => info.Host == SettingsHost.Revit
            && (options is null || SameEnvironment(info.EnvironmentOptions, options)));
    }
}
