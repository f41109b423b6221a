/*
 * CommentType labels a comment as 2D, 3D or partially 3D, and the interface extends the shared
 * comment editor contract with Revit-side control: the current comment, opening the editor, forced
 * closing and shutdown handling.
 */
using System;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI;

namespace Zalsavex.Plugin.Revit.Comments;

public enum CommentType
{
  TwoD,
  ThreeD,
  PartiallyThreeD
}

internal interface IRevitCommentEditorIntegration : ICommentEditorPluginIntegration
{
  RevitComment? CurrentComment { get; }

  void OpenEditorForComment(RevitComment revitComment);
  void PrepareOpenFromNoodle();
  void ForceCloseEditor();

  void ForceCloseEditorIfHidden(Guid? changedCommentId = null);
  void OnRevitShutdown();
}
