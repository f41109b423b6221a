/*
 * Runs comment operations one at a time on a background loop. Schedule applies each operation's
 * Begin at once and enqueues it. ExecuteOperationsAsync polls the queue every millisecond, awaits
 * Execute, and starts itself again from its finally block. If Execute fails for any reason other
 * than cancellation of this loop's token, the error is logged, the queue's revert stack is drained
 * by running each popped operation's RevertOperation, and RevertPerformed fires. StartNew replaces
 * the token and queue and starts a new loop; the constructor calls it and Dispose cancels it.
 * Subclasses provide the create, modify and delete entry points.
 */
using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments
{
    public abstract class CommentOperationsSchedulerBase : ICommentOperationScheduler
    {
        protected readonly ILogger logger;
        private CancellationTokenSource? cts;

        /// <summary>
        /// The loop reads this field on every pass, so after StartNew it dequeues from the new
        /// queue.
        /// </summary>
        private CommentOperationsQueue commentOperations = new CommentOperationsQueue();

        protected ITransport transport;

        protected CommentOperationsSchedulerBase(ITransport transport, ILogger logger)
        {
            transport.ThrowIfNull(nameof(transport));
            logger.ThrowIfNull(nameof(logger));
            this.transport = transport;
            this.logger = logger;
            // The loop already runs when construction ends, so work scheduled right away is picked
            // up.
            StartNew();
        }

        public void Dispose()
        {
            // Cancelling ends the polling wait; operations still queued are not run or reverted.
            cts?.Cancel();
            cts?.Dispose();
            GC.SuppressFinalize(this);
        }

        public abstract void CreateComment(DomainComment almetiaComment, List<DomainComment> replies, CommentSources sources);

        /// <summary>
        /// Calls CreateComment once per tuple, in the order given.
        /// </summary>
        public virtual void CreateCommentsBatch(IEnumerable<(DomainComment almetiaComment, List<DomainComment> replies, CommentSources sources)> comments)
        {
            foreach (var (almetiaComment, replies, sources) in comments)
            {
                CreateComment(almetiaComment, replies, sources);
            }
        }

        public abstract void ModifyComment(PluginComment existingPluginComment, DomainComment almetiaComment, List<DomainComment> replies, CommentSources sources);
        public abstract void DeleteComment(PluginComment existingPluginComment);

        public abstract void CreateReply(PluginComment existingPluginComment, DomainComment reply);

        public abstract void ModifyReply(PluginComment existingPluginComment, DomainComment reply);
        public abstract void DeleteReply(PluginComment existingPluginComment, DomainComment reply);

        public abstract void CreateCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, Guid? boardId = null);
        public abstract void ModifyCommentOnBackend(PluginComment pluginComment, PluginComment prevPluginComment, DomainProject project, Guid assetId, Guid? boardId = null);
        public abstract void DeleteCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId);

        public abstract void CreateReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId);
        public abstract void ModifyReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId, Guid? boardId = null);
        public abstract void DeleteReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId);

        public void StartNew()
        {
            // The previous token source goes to StreamUtilities.QueueCancel before it is replaced;
            // on the first call it is null.
            StreamUtilities.QueueCancel(cts);

            cts = new CancellationTokenSource();

            // Operations not yet dequeued are dropped along with the old queue.
            commentOperations = new CommentOperationsQueue();

            // Fire-and-forget: the returned task is discarded, so nothing here observes its
            // exceptions.
            _ = ExecuteOperationsAsync(cts.Token);
        }

        public void Schedule(ICommentOperation operation)
        {
            // Begin runs on the caller's thread before enqueueing, so local state changes before
            // the backend call runs on the loop.
            operation.Begin();
            commentOperations.Enqueue(operation);
        }

        private async Task ExecuteOperationsAsync(CancellationToken cancellationToken)
        {
            // The wait is outside the try. When the token is cancelled, Task.Delay throws and the
            // method ends without reaching finally, which stops the chain.
            while (!commentOperations.Operations.TryDequeue(out var operation))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(1), cancellationToken);
            }

            try
            {
                await operation.Execute(cancellationToken);
            }
            catch (Exception ex) when ((ex is OperationCanceledException && cancellationToken.IsCancellationRequested) == false)
            {
                logger.LogError(ex, "Failed to execute operation {Name}.", operation.GetType().Name);
                await ExecuteRevertOperations(ex, cancellationToken);
            }
            finally
            {
                // Starting a fresh call instead of looping means the next operation begins only
                // after this one's Execute and any reverts have finished.
                _ = ExecuteOperationsAsync(cancellationToken);
            }
        }

        protected abstract void HandleFailedOperationError(ICommentOperation operation);

        private async Task ExecuteRevertOperations(Exception ex, CancellationToken cancellationToken)
        {
            // Pop order is last-in-first-out, so reverts run in the reverse order of how entries
            // were pushed.
            while (commentOperations.RevertOperations.TryPop(out var operation))
            {
                var revertOperation = operation.RevertOperation;

                // Entries without a revert are still popped and so are discarded.
                if (revertOperation == null)
                {
                    continue;
                }

                try
                {
                    revertOperation.Begin();
                    await revertOperation.Execute(cancellationToken);
                }
                catch (Exception cex) when ((ex is OperationCanceledException && cancellationToken.IsCancellationRequested) == false)
                {
                    // One failed revert is logged and the drain moves on to the next entry.
                    logger.LogError(cex, "Failed to execute revert operation {RevertName} for {Name}.", revertOperation.GetType().Name, operation.GetType().Name);
                }
            }
            // Raised once per drain, even when no entry had a revert.
            RevertPerformed?.Invoke();

        }

        public Action ProcessPendingCommentsAction;
        internal Action RevertPerformed;
    }
}
