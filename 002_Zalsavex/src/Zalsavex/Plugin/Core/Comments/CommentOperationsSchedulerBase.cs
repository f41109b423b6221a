/*
 * Runs comment operations one at a time on a background loop and undoes completed work when one
 * fails. Schedule calls Begin at once on the caller's thread and then queues the operation. The
 * loop awaits Execute and pushes each success onto the queue's revert stack. On any exception, the
 * subclass handler runs first. Then every stacked operation is popped newest-first, and its
 * RevertOperation is begun and executed.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public abstract class CommentOperationsSchedulerBase : ICommentOperationScheduler, IDisposable
{
    protected readonly ILogger logger;
    private CancellationTokenSource? cts;

    private CommentOperationsQueue commentOperations = new();
    protected ITransport transport;

    protected CommentOperationsSchedulerBase(ITransport transport, ILogger logger)
    {
        transport.ThrowIfNull();
        logger.ThrowIfNull();

        this.transport = transport;
        this.logger = logger;
        // The loop starts in the constructor, so operations can be scheduled as soon as the
        // scheduler exists.
        StartNew();
    }

    public Action? ProcessPendingCommentsAction;
    internal Action? RevertPerformed;

    public void Dispose()
    {
        cts?.Cancel();
        cts?.Dispose();
        GC.SuppressFinalize(this);
    }

    public void StartNew()
    {
        cts.QueueCancel();
        // A fresh token and an empty queue replace the old ones. Anything still pending or stacked
        // for revert in the old queue is not carried over.
        cts = new CancellationTokenSource();
        commentOperations = new CommentOperationsQueue();
        // The loop task is not awaited. It ends on cancellation, because Dequeue throws
        // OperationCanceledException outside the try.
        _ = ExecuteOperationsAsync(cts.Token);
    }

    public void Schedule(ICommentOperation operation)
    {
        // Begin runs before queuing, so local state changes before the backend call is attempted.
        operation.Begin();
        commentOperations.Enqueue(operation);
    }

    private async Task ExecuteOperationsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var operation = await commentOperations.Dequeue(cancellationToken);
            try
            {
                await operation.Execute(cancellationToken);
                commentOperations.RevertOperations.Push(operation);
            }
            catch (Exception ex)
            {
                // The failed operation was never pushed, so only earlier successes are reverted
                // below.
                HandleFailedOperationError(operation);
                await ExecuteRevertOperations(ex, cancellationToken);
            }
        }
    }

    private async Task ExecuteRevertOperations(Exception ex, CancellationToken cancellationToken)
    {
        while (commentOperations.RevertOperations.TryPop(out var operation))
        {
            if (operation.RevertOperation is null)
            {
                continue;
            }

            var revertOperation = operation.RevertOperation;
            // Revert failures are logged and the drain continues. The exception is when the
            // original failure was a cancellation of this token; then the revert exception escapes
            // and ends the loop.
            try
            {
                revertOperation.Begin();
                await revertOperation.Execute(cancellationToken);
            }
            catch (Exception exception) when (ex is not OperationCanceledException ||
                                              !cancellationToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Failed to execute revert operation {RevertName} for {Name}.",
                    revertOperation.GetType().Name, operation.GetType().Name);
            }
        }

        // Raised once the stack is empty, even if some reverts failed.
        RevertPerformed?.Invoke();
    }

    public abstract void CreateComment(Almetia.Core.Model.AlmetiaComment almetiaComment,
        List<Almetia.Core.Model.AlmetiaComment> replies);

    public abstract void ModifyComment(PluginComment existingPluginComment, Almetia.Core.Model.AlmetiaComment almetiaComment,
        List<Almetia.Core.Model.AlmetiaComment> replies);

    public abstract void DeleteComment(PluginComment existingPluginComment);
    public abstract void CreateReply(PluginComment existingPluginComment, Almetia.Core.Model.AlmetiaComment almetiaReply);
    public abstract void ModifyReply(PluginComment existingPluginComment, Almetia.Core.Model.AlmetiaComment almetiaReply);
    public abstract void DeleteReply(PluginComment existingPluginComment, Almetia.Core.Model.AlmetiaComment almetiaReply);

    public abstract void CreateCommentOnBackend(PluginComment pluginComment, long projectId, Guid assetId);

    public abstract void ModifyCommentOnBackend(PluginComment pluginComment, Almetia.Core.Model.Geometry.Point newTarget,
        long projectId, Guid assetId);

    public abstract void DeleteCommentOnBackend(PluginComment pluginComment, long projectId, Guid assetId);

    public abstract void CreateReplyOnBackend(PluginComment pluginComment, Almetia.Core.Model.AlmetiaComment almetiaReply,
        long projectId, Guid assetId);

    protected abstract void HandleFailedOperationError(ICommentOperation operation);
}
