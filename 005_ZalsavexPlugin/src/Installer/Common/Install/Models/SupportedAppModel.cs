using Zalsavex.Plugin.Installer.Common.Install.Interfaces;

namespace Zalsavex.Plugin.Installer.Common.Install.Models
{
    /// <summary>
    /// Describes one app an installer can target, along with the handler that installs it. A null
    /// AppHandler excludes the app from both install and uninstall.
    /// </summary>
    public sealed class SupportedAppModel
    {
        // A string for the humanized name of this app type.
        // Examples: "Revit 2022", "Rhino 7"
        public string GeneralName { get; set; }

        // A bool flag for whether this app is checked (i.e. active) in our "installable" list.
        // Changed only by user action in UI list.
        // Affects subsequent behavior of installer.
        public bool IsChecked { get; set; }

        // A bool flag for whether this app is visible to the user.
        // It may not be shown because it failed a sanity check.
        // We try to keep as many failed items as possible, though, 
        // because it may be useful info during debugging.
        public bool IsVisible { get; set; }

        // A string path that holds building artifacts and which will be 
        // recursively copied to the app's plugin folders.
        public string PluginRootPath { get; set; }

        // A path the app is registered to read plugins from.
        // Example: "%AppPluginData%\..\Autodesk\Revit\Addins\" 
        // is used for Revit.
        public string AppPluginPath { get; set; }

        // An easy to evaluate from the plugin path proxy for the version number.
        // Used for sorting apps into semantic order.
        // All app handlers "pick up" a float version from the path and 
        // use that when making an item. Example: Revit 2022 => 2022.0
        // Thus this property is generic for all handler types.
        public float Version { get; set; }

        // A human-readable specification of the app's intended ability to read plugins
        // with. Example: "2018, 2021-2023" refers to "Revit 2018, 2021, 2022, 2023"
        public string VersionString { get; set; }

        // We intend the handler to handle the logic that reports the above fields.
        // An app model can also check this field to see whether it can
        // be installed.
        internal IAppHandler AppHandler { get; set; }

        /// <summary>
        /// By default the app is checked and visible, with empty strings and version 0.
        /// </summary>
        public SupportedAppModel(string generalName = "",
                                 string versionString = "",
                                 float version = 0.0f,
                                 bool isChecked = true,
                                 bool isVisible = true,
                                 string pluginRootPath = "",
                                 string appPluginPath = "",
                                 IAppHandler appHandler = null)
        {
            GeneralName = generalName;
            VersionString = versionString;
            Version = version;
            IsChecked = isChecked;
            IsVisible = isVisible;
            PluginRootPath = pluginRootPath;
            AppPluginPath = appPluginPath;
            AppHandler = appHandler;
        }
    }
}
