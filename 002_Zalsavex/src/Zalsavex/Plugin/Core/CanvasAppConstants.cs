/*
 * Event name strings for submitting comments and replies and for comment text and reply events.
 */
namespace Zalsavex.Plugin.Core
{
    public static class CanvasAppConstants
    {
        public const string CommentSubmitEvent = "commentSubmitEvent";
        public const string ReplySubmitEvent = "replySubmitEvent";
        public const string CommentTextEvent = "commentTextEvent";
        public const string CommentReplyEvent = "commentReplyEvent";
    }
}
