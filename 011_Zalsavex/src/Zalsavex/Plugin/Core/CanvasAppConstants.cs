/*
 * Holds the string event names matched against messages from the canvas app, plus the default size
 * and corner radius of the comment editor. Only the string values are compared, so a C# name may
 * differ from its value.
 */
namespace Zalsavex.Plugin.Core;

public static class CanvasAppConstants
{
    // Inbound messages
    public const string PluginAppMountedEvent = "pluginAppMountedEvent";
    public const string CommentSubmitEvent = "commentSubmitEvent";
    public const string ReplySubmitEvent = "replySubmitEvent";
    public const string ReplyEditEvent = "replyEditEvent";
    /// <summary>
    /// The C# name differs from the value it carries: this constant holds "bodyHeightChanged".
    /// </summary>
    public const string CommentEditorHeightChanged = "bodyHeightChanged";
    public const string EscapeKeydownKeyboardEvent = "escapeKeydown";
    public const string DeleteKeydownKeyboardEvent = "deleteKeydown";
    public const string EnterKeydownKeyboardEvent = "enterKeydown";
    public const string ReplyTextAreaFocusEvent = "replyTextAreaFocusEvent";
    public const string CommentReplyEvent = "commentReplyEvent";
    public const string CommentTextEvent = "commentTextEvent";
    /// <summary>
    /// These are default width and height values; they are integers, not event names.
    /// </summary>
    public const int DefaultEditorWidth = 320;
    public const int DefaultEditorHeight = 86;
    
    // UI Constants
    public const int CommentEditorCornerRadius = 12;
}
