/*
 * Two-way contract between a comment editor and the plugin hosting it. The plugin raises events
 * when the boards, the current comment, location, size, parent window or visibility change. The
 * editor calls back to send, edit, delete or set the status of comments and replies, and to report
 * text edits and content size. SetHostHandle and ParentWindowChanged exchange native window
 * handles between the two sides.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zalsavex.Plugin.UI
{
    /// <summary>
    /// Allows to communicate with plugin that hosts new comment editor.
    /// </summary>
    public interface ICommentEditorPluginIntegration
    {
        event BoardsChangedDelegate BoardsChanged;
        event CommentChangedDelegate CommentChanged;
        event LocationChangedDelegate LocationChanged;
        event SizeChangedDelegate SizeChanged;
        event ParentWindowChangedDelegate ParentWindowChanged;
        event VisibilityChangedDelegate VisibilityChanged;

        bool ShowResolvedComments { get; }

        void ContentHeightChanged(Size newContentSize);

        void SendComment(string text);
        void SendReply(string text);
        /// <summary>
        /// Replies are addressed by id for edit and delete, while SendReply takes only text.
        /// </summary>
        void EditReply(Guid replyId, string text);
        void SetCommentStatus(Guid commentId, DomainCommentStatus status);
        void DeleteComment(Guid commentId);
        void DeleteReply(Guid replyId);

        void SetHostHandle(IntPtr hostHandle);

        void ReplyTextChanged(string text);
        void CommentTextChanged(string text);

        /// <summary>
        /// Close reports its outcome as a bool, so the host can tell whether closing went ahead.
        /// </summary>
        bool Close();

        /// <summary>
        /// These delegates are nested in the interface, so outside code names them as
        /// ICommentEditorPluginIntegration.SizeChangedDelegate and so on.
        /// </summary>
        public delegate void SizeChangedDelegate(Size size);
        public delegate void ParentWindowChangedDelegate(IntPtr newParentWindow);
        public delegate void VisibilityChangedDelegate(bool isVisible);
        public delegate void BoardsChangedDelegate(IEnumerable<DomainBoard> boards);
        public delegate void CommentChangedDelegate(PluginComment pluginComment);
        public delegate void LocationChangedDelegate(DomainPoint3D point);
    }
}
