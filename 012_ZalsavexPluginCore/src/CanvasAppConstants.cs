/*
 * Names the string events passed between the plugin and the comment editor WebView, plus the
 * editor's default size and corner radius. The mounted event reuses the message box constant, so
 * both web apps announce readiness with the same name.
 */
namespace Zalsavex.Plugin.Core;

public static class CanvasAppConstants
{
    // Plugin -> WebView
    public const string PluginAppMountedEvent = MessageBoxAppConstants.PluginAppMountedEvent;
    public const string CommentSubmitEvent = "commentSubmitEvent";
    public const string ReplySubmitEvent = "replySubmitEvent";
    public const string ReplyEditEvent = "replyEditEvent";

    // WebView -> Plugin
    public const string CommentEditorHeightChanged = "bodyHeightChanged";

    public const string EscapeKeydownKeyboardEvent = "escapeKeydown";
    public const string DeleteKeydownKeyboardEvent = "deleteKeydown";
    public const string EnterKeydownKeyboardEvent = "enterKeydown";
    public const string ReplyTextAreaFocusEvent = "replyTextAreaFocusEvent";
    public const string CommentReplyEvent = "commentReplyEvent";
    public const string CommentTextEvent = "commentTextEvent";

    public const int DefaultEditorWidth = 320;
    public const int DefaultEditorHeight = 86;
    public const int CommentEditorCornerRadius = 12;
}
