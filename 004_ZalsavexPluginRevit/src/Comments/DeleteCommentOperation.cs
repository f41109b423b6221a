/*
 * Deletes a comment in two steps: it removes its view graphics, but only when the root id is set
 * and graphics exist for it, and then deletes its repository record. ExecuteDocumentChange runs
 * through the base class's external event.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Validation; 
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Operation to delete an Almetia comment.
/// </summary>
internal class DeleteCommentOperation : RevitCommentOperationBase
{
    private readonly ILogger logger;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteCommentOperation"/> class.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantArgumentDefaultValue")]
    public DeleteCommentOperation(RevitComment target,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<DeleteCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
    {
        this.logger = logger;
    }

    protected override void ExecuteDocumentChange()
    {
        // A comment with no root id or no drawn graphics skips straight to the repository delete.
        if (Target.RootCommentId.HasValue && GraphicsManager.HasGraphics(Target.RootCommentId.Value))
        {
            try
            {
                logger.LogDebug("Removing comment graphics for id {Id}.", Target.RootCommentId);
                GraphicsManager.Remove(Target.RootCommentId.Value);
            }
            catch (Exception ex)
            {
                // A failure to remove graphics is only logged, so the repository delete below
                // still runs.
                logger.LogError(ex, "Error during delete operation for comment with id {Id}.", Target.RootCommentId);
            }
        }

        Repository.Delete(Target);
    }
}
