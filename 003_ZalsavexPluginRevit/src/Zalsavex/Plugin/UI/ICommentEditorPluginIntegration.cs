/*
 * Contract between the comment editor UI and a host plugin. The plugin raises events when the
 * boards, the current comment, its 3D location, the editor size, the parent window or the
 * visibility change. The editor calls back with user actions: sending, editing and deleting
 * comments and replies, setting a comment's status, and text and content-size changes. Close
 * returns a bool.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zalsavex.Plugin.UI;

public interface ICommentEditorPluginIntegration
{
  public delegate void BoardsChangedDelegate(IEnumerable<DomainBoard> boards);
  public delegate void CommentChangedDelegate(PluginComment pluginComment);
  public delegate void LocationChangedDelegate(DomainPoint3D point);
  public delegate void ParentWindowChangedDelegate(nint newParentWindow);
  public delegate void SizeChangedDelegate(Size size);
  public delegate void VisibilityChangedDelegate(bool isVisible);

  // Properties
  bool ShowResolvedComments { get; }

  // Events
  event BoardsChangedDelegate BoardsChanged;
  event CommentChangedDelegate CommentChanged;
  event LocationChangedDelegate LocationChanged;
  event SizeChangedDelegate SizeChanged;
  event ParentWindowChangedDelegate ParentWindowChanged;

  event VisibilityChangedDelegate VisibilityChanged;

  void ContentHeightChanged(Size newContentSize);
  void SendComment(string text);
  void SendReply(string text);
  void EditReply(Guid replyId, string text);
  void SetCommentStatus(Guid commentId, DomainCommentStatus status);
  void DeleteComment(Guid commentId);
  void DeleteReply(Guid replyId);
  /// <summary>
  /// Gives the editor the native handle of its host window.
  /// </summary>
  void SetHostHandle(nint hostHandle);

  void ReplyTextChanged(string text);
  void CommentTextChanged(string text);

  bool Close();
}
