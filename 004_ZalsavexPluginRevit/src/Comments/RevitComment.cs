/*
 * Wraps a plugin comment with the Revit context it is drawn in: the owning document, the view it
 * belongs to, whether it is a 2D, partially 3D or 3D comment, and an optional model position.
 * View, asset and pending state are derived from the root comment.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Comments;

public class RevitComment : PluginComment
{
    public RevitComment(
        Document document,
        ElementId ownerViewId,
        CommentType commentType,
        XYZ? position = null,
        DomainComment? almetiaComment = null,
        IEnumerable<DomainComment>? replies = null)
        : base(almetiaComment, replies)
    {
        document.ThrowIfNull();
        ownerViewId.ThrowIfNull();

        Document = document;
        Position = position;
        OwnerViewId = ownerViewId;
        CommentType = commentType;
    }

    public XYZ? Position { get; set; }

    /// <summary>
    /// True when a root comment exists with a non-empty id but its content is still null or empty.
    /// </summary>
    public bool PendingHiveCreate =>
        RootComment is not null &&
        RootCommentId != Guid.Empty &&
        string.IsNullOrEmpty(RootComment.Content);

    /// <summary>
    /// Looked up in the document on every access, so it is null whenever the id does not resolve to
    /// a View.
    /// </summary>
    public View? OwnerView => Document.GetElement(OwnerViewId) as View;

    public ElementId OwnerViewId { get; }

    public CommentType CommentType { get; }

    public bool Is2DComment => CommentType == CommentType.TwoD || CommentType == CommentType.PartiallyThreeD;

    public Document Document { get; }

    /// <summary>
    /// Guid.Empty when there is no root comment or it has no parent object.
    /// </summary>
    public Guid AssetId => RootComment?.ParentObjectId ?? Guid.Empty;
}
