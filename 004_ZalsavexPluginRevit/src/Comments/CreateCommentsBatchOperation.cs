using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;

namespace Zalsavex.Plugin.Revit.Comments;

internal class CreateCommentsBatchOperation : RevitCommentOperationBase
{
    private readonly IReadOnlyList<(RevitComment comment, SheetAsset sheet)> targets;
    private readonly double toDocumentScale;
    private readonly ILogger logger;

    public CreateCommentsBatchOperation(
        Document document,
        IReadOnlyList<(RevitComment comment, SheetAsset sheet)> targets,
        double toDocumentScale,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<CreateCommentsBatchOperation> logger)
        : base(document, graphicsManager, repository)
    {
        // An empty list is rejected here, so ExecuteDocumentChange always has at least one target.
        targets.ThrowIfNullOrEmpty(nameof(targets));

        this.targets = targets;
        this.toDocumentScale = toDocumentScale;
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    protected override void ExecuteDocumentChange()
    {
        var entries = new List<(XYZ position, ElementId ownerViewId, Guid commentId)>(targets.Count);

        foreach (var (comment, sheet) in targets)
        {
            // The repository is updated before the target-point check, so a comment without a
            // target point is still stored but gets no new position or graphics.
            AddToRepository(comment);

            if (comment.RootComment?.TargetPoint is not DomainPoint3D serverTargetPoint)
            {
                continue;
            }

            try
            {
                var position = ResolvePosition(comment, sheet, serverTargetPoint, toDocumentScale, logger);
                if (position is null)
                {
                    // When no position resolves, the comment keeps any Position copied from its
                    // stored version by AddToRepository.
                    continue;
                }

                comment.Position = position;

                // With comments hidden, positions are still written, but no graphics entry is
                // queued.
                if (GraphicsManager.ShowComments)
                {
                    entries.Add((position, comment.OwnerViewId, comment.RootComment!.ObjectId));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error resolving position for comment {Id}.", comment.RootCommentId);
            }
        }

        // The batch call is skipped when nothing was queued.
        if (entries.Count > 0)
        {
            GraphicsManager.CreateCommentGraphicsBatch(entries);
        }
    }

    private void AddToRepository(RevitComment comment)
    {
        // A comment already stored is modified rather than added again, and it inherits the stored
        // position until a new one is resolved.
        var existing = Repository.Find(comment)?.ToRevitComment();
        if (existing is not null)
        {
            comment.Position = existing.Position;
            Repository.Modify(comment);
            return;
        }

        Repository.Add(comment);
    }
}
