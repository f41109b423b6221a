using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Links a backend comment to the Rhino pin object and the document it was placed in.
/// </summary>
public class RhinoComment : PluginComment
{
    /// <summary>
    /// The Id of the Rhino object.
    /// E.g. the dot, sphere or block instance that the comment is attached to.
    /// </summary>
    public Guid? RhinoId { get; set; }

    /// <summary>
    /// An identifier for the Rhino document.
    /// </summary>
    /// <remarks>
    /// This can be 0 for historic reasons when it wasn't needed and the plugin worked with an active document in Rhino.
    /// On load of the plugin this was set to clear the state.
    /// Since Zalsavex4Rhino-282 we added this identifier to prevent comments being added to the wrong model when open.
    /// A document with 0 will work with any model, so it's possible to have some comments that do not load.
    /// Using the Zalsavex.ReloadComments command or swapping open models should fix this.
    /// </remarks>
    public uint DocumentId { get; }


    public RhinoComment(uint documentId, Guid? rhinoCommentId = null, DomainComment rootComment = null, IList<DomainComment> replies = null) : base (rootComment, replies)
    {
        // Pass 0 to let the comment match any open document.
        DocumentId = documentId;
        RhinoId = rhinoCommentId;
    }

    /// <remarks>For resolved comments, so we won't allow user to create new comment on them.</remarks>
    public RhinoComment(Guid rhinoCommentId, IEnumerable<DomainComment> comments) : base(comments)
    {
        RhinoId = rhinoCommentId;
        // Always 0, so these comments match whichever document is open.
        DocumentId = 0u;
    }

    public RhinoComment Clone()
    {
        // The memberwise copy shares Replies and the other reference fields with the original;
        // only the root comment is rebuilt.
        RhinoComment clone = (RhinoComment)MemberwiseClone();
        var root = RootComment;
        // A new root is made so that changing the original's TargetPoint leaves the clone's value
        // as it was. Only the listed fields are copied.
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
