using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Rhino.Comments;

public class RhinoComment : PluginComment
{
    /// <summary>
    /// Null means no icon exists in the document yet; visibility hiding sets it back to null so
    /// icons are recreated later.
    /// </summary>
    public Guid? RhinoId { get; set; }

    /// <summary>
    /// The document ID that this comment belongs to. Use 0 for main comments (associated with main project), and the document's RuntimeSerialNumber for comments that belong to a linked group.
    /// </summary>
    public uint DocumentId { get; }

    public RhinoComment(uint documentId, Guid? rhinoCommentId = null, DomainComment rootComment = null, IList<DomainComment> replies = null)
        : base(rootComment, replies)
    {
        this.DocumentId = documentId;
        this.RhinoId = rhinoCommentId;
    }

    /// <summary>
    /// Comments built from this overload always belong to the main project (DocumentId 0).
    /// </summary>
    public RhinoComment(Guid rhinoCommentId, IEnumerable<DomainComment> comments) : base(comments)
    {
        this.RhinoId = rhinoCommentId;
        this.DocumentId = 0;
    }

    public RhinoComment Clone()
    {
        // Shallow copy: Replies and other references stay shared with the original; only
        // RootComment is rebuilt.
        var clone = (RhinoComment)this.MemberwiseClone();
        var root = this.RootComment;
        // Fields not listed are left at their defaults on the copy; a null RootComment throws
        // here.
        clone.RootComment = new DomainComment
        {
            CreatedBy = root.CreatedBy,
            ObjectId = root.ObjectId,
            ParentObjectId = root.ParentObjectId,
            TargetPoint = root.TargetPoint,
            TargetObjectId = root.TargetObjectId,
            Content = root.Content,
            CreatedTimestamp = root.CreatedTimestamp,
            ModifiedTimestamp = root.ModifiedTimestamp,
            Status = root.Status
        };
        return clone;
    }
}
