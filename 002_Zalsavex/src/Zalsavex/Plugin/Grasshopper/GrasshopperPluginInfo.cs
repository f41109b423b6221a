using Grasshopper.Kernel;
using Rhino;
using System;
using System.IO;
using System.Reflection;

namespace Zalsavex.Plugin.Grasshopper
{
    /// <summary>
    /// Defines the <see cref="GrasshopperPluginInfo" />.
    /// </summary>
    public class GrasshopperPluginInfo : GH_AssemblyInfo
    {
        /// <summary>
        /// The name of the plugin settings JSON file.
        /// </summary>
        internal const string SettingsFileName = "grasshopper-settings.json";

        /// <summary>
        /// The name of the plugin logging file without extension.
        /// </summary>
        internal const string PluginLogFileName = "GrasshopperPlugin";

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        public override string Name => ZalsavexName;

        /// <summary>
        /// Gets the description of the plugin.
        /// </summary>
        public override string Description => "Grasshopper plugin for " + Name;

        /// <inheritdoc />
        public override Guid Id => GlobalIdentifiers.ZalsavexPluginGuid;

        /// <inheritdoc />
        public override string AuthorName => "Example Vendor Ltd.";

        /// <inheritdoc />
        public override string AuthorContact => string.Empty;

        /// <summary>
        /// Gets the name of the Zalsavex.
        /// </summary>
        internal const string ZalsavexName = "Zalsavex";

        /// <summary>
        /// Gets the temporary path of the Zalsavex.
        /// </summary>
        internal static string ZalsavexTempPath => Path.Combine(Path.GetTempPath(), ZalsavexName);

        /// <summary>
        /// Gets the temporary path of the plugin.
        /// </summary>
        internal static string PluginTempPath => Path.Combine(ZalsavexTempPath, PluginName);

        /// <summary>
        /// Gets the path of the plugin.
        /// </summary>
        internal static string PluginPath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Gets the settings path of the plugin.
        /// </summary>
        internal static string PluginSettingsPath => Path.Combine(PluginPath, SettingsFileName);

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        internal static string PluginName => "Grasshopper" + RhinoApp.ExeVersion.ToString();
    }
}
