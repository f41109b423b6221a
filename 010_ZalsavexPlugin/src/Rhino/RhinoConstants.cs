namespace Zalsavex.Plugin.Rhino;

internal static class RhinoConstants
{
    public const string AppName = "Rhino";
    public const string TargetVersion = "9";
    public const string SettingsFileName = "rhino-settings.json";

    /// <summary>
    /// Key under which the object type is stored on Rhino objects.
    /// </summary>
    public const string ZalsavexTypeKey = "ZalsavexType";

    /// <summary>
    /// The name of the Rhino plugin log file.
    /// </summary>
    public const string PluginLogFileName = "RhinoPlugin";

    /// <summary>
    /// The name of the Rhino command to edit blocks.
    /// </summary>
    public const string BlockEditCommandName = "BlockEdit";

    /// <summary>
    /// The name of the Rhino command to import a block.
    /// </summary>
    public const string InsertCommandName = "Insert";

    /// <summary>
    /// The name of the Rhino command to save a model file in Rhino 3D format.
    /// </summary>
    public const string SaveCommandName = "Save";

    /// <summary>
    /// The name of the Rhino command to save a model file in Rhino 3D format with a new name.
    /// </summary>
    public const string SaveAsCommandName = "SaveAs";

    /// <summary>
    /// The name of the Rhino command to delete geometry.
    /// </summary>
    public const string DeleteCommandName = "Delete";

    /// <summary>
    /// Name of the Rhino command that copies the selection to the clipboard.
    /// </summary>
    public const string CopyToClipboardCommandName = "CopyToClipboard";

    /// <summary>
    /// Name under which the add-comment command is registered; renaming it breaks any macro or
    /// button that calls it.
    /// </summary>
    public const string AddCommentCommandName = "ZalsavexPluginAddComment";

    public const string ZalsavexPluginCommandName = "Plugin";

    // Keystroke to send to Rhino to cancel a command when triggering third-party import, export, etc.
    public const string RhinoCancelCommandKeystroke = "!";

    /// <summary>
    /// Separator between parent and child layer names in a full layer path.
    /// </summary>
    public const string LayerPathSeparator = "/";
}
