/*
 * Connects the comment editor to the plugin in both directions. Events deliver boards, the current
 * comment, its 3D location, size, parent window and visibility changes to subscribers. The methods
 * carry editor actions back: sending and editing comments and replies, status changes, deletions,
 * text changes, content resizing, the host handle and closing. Each event uses a delegate type
 * nested at the end of the interface, so subscribers refer to it as
 * ICommentEditorPluginIntegration.XxxDelegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.UI;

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
    void EditReply(Guid replyId, string text);
    void SetCommentStatus(Guid commentId, DomainCommentStatus status);
    void DeleteComment(Guid commentId);
    void DeleteReply(Guid replyId);
    void SetHostHandle(nint hostHandle);
    void ReplyTextChanged(string text);
    void CommentTextChanged(string text);
    bool Close();

    public delegate void BoardsChangedDelegate(IEnumerable<DomainBoard> boards);
    public delegate void CommentChangedDelegate(PluginComment pluginComment);
    public delegate void LocationChangedDelegate(DomainPoint3D point);
    public delegate void ParentWindowChangedDelegate(nint newParentWindow);
    public delegate void SizeChangedDelegate(Size size);
    public delegate void VisibilityChangedDelegate(bool isVisible);
}
