/*
 * Removes the temporary graphics of a batch of comments in one RemoveRange call, keyed by root
 * comment id. Comments without a root id are skipped without logging.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.TemporaryGraphics;

namespace Zalsavex.Plugin.Revit.Comments;

internal class RemoveCommentsBatchOperation : RevitCommentOperationBase
{
    private readonly IReadOnlyList<RevitComment> targets;

    public RemoveCommentsBatchOperation(
        Document document,
        IEnumerable<RevitComment> comments,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<RemoveCommentsBatchOperation> logger)
        : base(document, graphicsManager, repository)
    {
        comments.ThrowIfNullOrEmpty(nameof(comments));
        logger.ThrowIfNull(nameof(logger));

        // The input is copied to a list, so later changes to the caller's sequence do not alter
        // what is removed.
        targets = comments.ToList();
    }

    protected override void ExecuteDocumentChange()
    {
        // The query is deferred and runs only when RemoveRange enumerates it.
        var rootCommentIds = targets
            .Where(c => c.RootCommentId.HasValue)
            .Select(c => c.RootCommentId!.Value);

        GraphicsManager.RemoveRange(rootCommentIds);
    }
}
