/*
 * Gathers the Rhino host constants. These are the app name and target version, the settings and
 * log file names, a type key, command names, the cancel keystroke and the layer path separator.
 */
namespace Zalsavex.Plugin.Rhino
{
    internal static class RhinoConstants
    {
        public const string AppName = "Rhino";
        /// <summary>
        /// TargetVersion is kept as a string, not a number.
        /// </summary>
        public const string TargetVersion = "8";

        public const string SettingsFileName = "rhino-settings.json";
        public const string ZalsavexTypeKey = "ZalsavexType";
        public const string PluginLogFileName = "RhinoPlugin";
        public const string BlockEditCommandName = "BlockEdit";
        public const string InsertCommandName = "Insert";
        public const string SaveCommandName = "Save";
        public const string SaveAsCommandName = "SaveAs";
        public const string DeleteCommandName = "Delete";
        public const string CopyToClipboardCommandName = "CopyToClipboard";
        /// <summary>
        /// These two name the plugin's own commands, unlike the built-in Rhino commands listed
        /// above.
        /// </summary>
        public const string AddCommentCommandName = "ZalsavexPluginAddComment";
        public const string ZalsavexPluginCommandName = "Plugin";
        /// <summary>
        /// In Rhino, an exclamation mark cancels a running command.
        /// </summary>
        public const string RhinoCancelCommandKeystroke = "!";

        public const string LayerPathSeparator = "/";
    }
}
