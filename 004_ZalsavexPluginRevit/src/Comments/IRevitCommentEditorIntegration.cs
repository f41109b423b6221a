using Autodesk.Revit.UI.Events;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Editors;
using Zalsavex.Plugin.UI.Hosts;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// The plugin integration implementation for Revit comments.
/// Has handlers for revit events specifically used in the comment editor.
/// Most notably, events for click to locate, and back to plugin.
/// </summary>
internal interface IRevitCommentEditorIntegration : ICommentEditorPluginIntegration
{
    /// <summary>
    /// The comment the editor is currently showing, or null when none is open.
    /// </summary>
    RevitComment? CurrentComment { get; }

    /// <summary>
    /// Opens an <see cref="BaseCommentEditor{T}"/> for the given <see cref="BaseComment"/> with editable fields enabled.
    /// </summary>
    /// <param name="revitComment">The <see cref="BaseComment"/> with specific model type to display in an editor</param>
    void OpenEditorForComment(RevitComment revitComment);

    void PrepareOpenFromNoodle();

    void ForceCloseEditor();

    /// <summary>
    /// Passing a comment id limits the close to a hidden editor showing that comment, as the
    /// parameter name suggests.
    /// </summary>
    void ForceCloseEditorIfHidden(Guid? changedCommentId = null);

    void OnRevitShutdown();
}
