/*
 * Recreates temporary graphics for comments that have a stored position but no registered
 * graphics, passing them to the graphics manager in one batch. Comments without a root id are
 * skipped silently. Those without a position are logged as warnings, and those already drawn are
 * logged at debug level.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.TemporaryGraphics;

namespace Zalsavex.Plugin.Revit.Comments;

internal class ReregisterAllGraphicsOperation : RevitCommentOperationBase
{
    private readonly IReadOnlyList<RevitComment> targets;
    private readonly ILogger logger;

    public ReregisterAllGraphicsOperation(
        Document document,
        IEnumerable<RevitComment> comments,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<ReregisterAllGraphicsOperation> logger)
        : base(document, graphicsManager, repository)
    {
        comments.ThrowIfNullOrEmpty(nameof(comments));
        logger.ThrowIfNull(nameof(logger));

        // The input is copied to a list, so enumerating targets is unaffected by later changes to
        // the caller's sequence.
        targets = comments.ToList();
        this.logger = logger;
    }

    protected override void ExecuteDocumentChange()
    {
        var entries = BuildEntries();
        // BuildEntries is lazy, so its HasGraphics checks run while CreateCommentGraphicsBatch
        // enumerates it. The call is made even when every comment is filtered out.
        GraphicsManager.CreateCommentGraphicsBatch(entries);
    }

    private IEnumerable<(XYZ position, ElementId ownerViewId, Guid commentId)> BuildEntries()
    {
        foreach (var comment in targets)
        {
            if (!comment.RootCommentId.HasValue)
            {
                continue;
            }

            if (comment.Position is null)
            {
                logger.LogWarning("Skipping re-register for comment {Id}: position is not set.", comment.RootCommentId);
                continue;
            }

            // A comment that is already drawn is skipped so its id is never registered twice.
            if (GraphicsManager.HasGraphics(comment.RootCommentId.Value))
            {
                logger.LogDebug("Skipping re-register for comment {Id}: graphics already exist.", comment.RootCommentId);
                continue;
            }

            yield return (comment.Position, comment.OwnerViewId, comment.RootCommentId.Value);
        }
    }
}
