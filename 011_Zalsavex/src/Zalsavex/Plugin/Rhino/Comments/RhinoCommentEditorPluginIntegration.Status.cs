/*
 * Handles the comment editor's status change and reply deletion. SetCommentStatus looks the
 * comment up by id, edits its root comment in place and passes the edited comment and a pre-edit
 * clone to the scheduler. DeleteReply instead finds its comment through the active document's
 * selection and schedules the deletion without changing the local comment.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// The comment editor's status change and reply deletion, sent to the backend through the
/// operations scheduler like the editor's other changes.
/// </summary>
internal partial class RhinoCommentEditorPluginIntegration
{
    public void SetCommentStatus(Guid commentId, DomainCommentStatus status)
    {
        // Only a RhinoComment with a root comment can take a status; a missing entry or any other
        // comment type is logged and ignored.
        if (commentsRepository.Find(commentId) is not RhinoComment rhinoComment || rhinoComment.RootComment is null)
        {
            logger.LogError("Unable to set the status, no comment {CommentId}.", commentId);
            return;
        }

        // The previous state is the undo of a failed sync.
        var previousComment = rhinoComment.Clone();
        // The status is stored as the enum member's name, e.g. "Resolved" for a Resolved value.
        rhinoComment.RootComment.Status = status.ToString();
        rhinoComment.RootComment.ModifiedBy = GetCurrentUserDisplayNameString();

        commentOperationScheduler.ModifyCommentOnBackend(
            rhinoComment,
            previousComment,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    public void DeleteReply(Guid replyId)
    {
        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc is null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        var selectedComments = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();
        // Exactly one selected object is required, it must be a comment object, and the repository
        // must know it; otherwise nothing is deleted.
        if (selectedComments.Count != 1 ||
            selectedComments[0] is not CommentRhinoObject commentObject ||
            commentsRepository.PluginFind(commentObject.Id) is not { } existingComment)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        // The reply is matched by object id among the selected comment's replies only.
        var reply = existingComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
        if (reply is null)
        {
            logger.LogWarning("Unable to find reply for current comment.");
            return;
        }

        commentOperationScheduler.DeleteReplyOnBackend(
            existingComment,
            reply,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }
}
