/*
 * Wraps a plugin comment with the Revit context it needs: the document, the id of the view that
 * owns it, its placement kind and an optional model position. The owner view is looked up from the
 * document on each read, and the pending-create flag is computed from the root comment's state
 * rather than stored.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Comments
{
    public class RevitComment : PluginComment
    {
        public XYZ Position { get; set; }
        public bool PendingHiveCreate
        {
            get
            {
                // True only when a root comment exists with empty or null content and a non-empty
                // id; with no root comment it is false.
                if (RootComment == null) return false;
                var hasContent = !string.IsNullOrEmpty(RootComment.Content);
                return !hasContent && RootCommentId != Guid.Empty;
            }
        }

        public View OwnerView => Document.GetElement(OwnerViewId) as View;
        public ElementId OwnerViewId { get; }
        public CommentType CommentType { get; }
        public bool Is2DComment => CommentType is CommentType.TwoD or CommentType.PartiallyThreeD;
        public Document Document { get; }

        public RevitComment(
            Document document,
            ElementId ownerViewId,
            CommentType commentType,
            XYZ? position = null,
            DomainComment? almetiaComment = null,
            IEnumerable<DomainComment>? replies = null)
            : base(almetiaComment, replies)
        {
            document.ThrowIfNull(nameof(document));
            ownerViewId.ThrowIfNull(nameof(ownerViewId));
            this.Document = document;
            Position = position;
            OwnerViewId = ownerViewId;
            CommentType = commentType;
        }
    }
}
