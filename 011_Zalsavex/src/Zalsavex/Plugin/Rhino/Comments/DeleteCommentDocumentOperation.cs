using Microsoft.Extensions.Logging;
using Rhino;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using System;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Document operation that deletes a comment from repository and its Rhino draw object.
/// </summary>
public class DeleteCommentDocumentOperation : RhinoDocumentOperationBase
{
    private readonly ILogger<DeleteCommentDocumentOperation> logger;

    /// <summary>Initializes a new instance of the <see cref="DeleteCommentDocumentOperation"/> class.</summary>
    public DeleteCommentDocumentOperation(
        ICommentsRepository repository,
        RhinoComment rootComment,
        ILogger<DeleteCommentDocumentOperation> logger)
        : base(repository, rootComment)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override void ExecuteDocumentChange()
    {
        // A missing document throws here, before the repository is touched, so repository and
        // model stay in step.
        var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(rootComment.DocumentId) ?? throw new InvalidOperationException("Wrong RhinoDoc ID.");

        if (rootComment.RhinoId.HasValue)
        {
            DeleteRhinoCommentObject(rhinoDoc);
        }

        // The repository entry is removed even when the Rhino object was never created or is
        // already gone.
        repository.Delete(rootComment);
    }

    private void DeleteRhinoCommentObject(RhinoDoc rhinoDoc)
    {
        var rhinoObj = rhinoDoc.Objects.FindId(rootComment.RhinoId!.Value);
        if (rhinoObj is not null)
        {
            // Unselect comment geometry when it is selected to avoid accidental modification
            // by the user after this command ends.
            if (rhinoObj.IsSelected(true) != 0)
            {
                // Selected objects may not purge cleanly, and a leftover selection could be edited
                // after the command.
                rhinoObj.Select(false);
            }

            // Purge removes without undo, so the deletion cannot be brought back by Rhino's Undo.
            if (!rhinoDoc.Objects.Purge(rhinoObj))
            {
                logger.LogError(
                    "Failed to delete comment {RhinoObjectId} from the document {RhinoDocId}.",
                    rhinoObj.Id,
                    rootComment.DocumentId);
            }

            rhinoDoc.Views.Redraw();
        }
    }
}
