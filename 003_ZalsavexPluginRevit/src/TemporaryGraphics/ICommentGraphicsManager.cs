/*
 * Manages the temporary graphics that mark comments in Revit views, addressed by comment Guid.
 * Graphics are created singly or in batches from a position, view id and comment id. Single
 * creation returns an int index, which TryGetCommentId maps back to the comment. Other members
 * move, hide, show or remove the graphics.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.TemporaryGraphics;

internal interface ICommentGraphicsManager
{
  bool ShowComments { get; }

  int CreateCommentGraphics(XYZ position, ElementId viewId, Guid commentId);
  void CreateCommentGraphicsBatch(IEnumerable<(XYZ Position, ElementId ViewId, Guid CommentId)> entries);
  void Activate(Guid commentId);
  void Deactivate(Guid commentId);
  void ValidateGraphics();
  bool IsCommentVisible(Guid commentId);
  void Remove(Guid commentId);
  void RemoveRange(IEnumerable<Guid> commentIds);
  void UpdateLocation(Guid commentId, XYZ position);
  void UpdateLocationDuringDrag(Guid commentId, XYZ position);
  void RefreshIconAndVisibility(Guid commentId);
  void Clear();
  void InvalidateGraphics();
  bool HasGraphics(Guid commentId);
  bool TryGetCommentId(int graphicsIndex, out Guid commentId);
  void HideAll();
  void ShowAll();
}
