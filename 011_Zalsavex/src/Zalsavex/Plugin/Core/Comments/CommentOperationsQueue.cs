using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
    /// <summary>
    /// Queue to schedule comments.
    /// </summary>
    public class CommentOperationsQueue
    {
        private readonly ConcurrentQueue<ICommentOperation> commentOperations = new ConcurrentQueue<ICommentOperation>();
        private readonly ConcurrentStack<ICommentOperation> revertOperations = new ConcurrentStack<ICommentOperation>();
        /// <summary>
        /// Counts enqueued operations, so each Release lets exactly one Dequeue wait go through.
        /// </summary>
        private readonly SemaphoreSlim enqueueSignal = new SemaphoreSlim(0);
        private readonly object commentOperationsLock = new object();

        public ConcurrentStack<ICommentOperation> RevertOperations => revertOperations;

        public int Count => commentOperations.Count;


        public Task Enqueue(ICommentOperation commentOperation)
        {
            // The lock makes enqueuing atomic with MoveToRevert's drain, so an operation ends up
            // either queued or on the revert stack, not half in each.
            lock (commentOperationsLock)
            {
                commentOperations.Enqueue(commentOperation);
            }

            // Signal waiting threads that the queue has changed.
            enqueueSignal.Release();

            return Task.CompletedTask;
        }

        public async Task<ICommentOperation> Dequeue(CancellationToken cancellationToken)
        {
            // Wait until the queue is changed.
            while (true)
            {
                // After MoveToRevert drains the queue the count can exceed the items left, so an
                // empty dequeue just waits again. Cancellation throws OperationCanceledException.
                await enqueueSignal.WaitAsync(cancellationToken);

                lock (commentOperationsLock)
                {
                    if (commentOperations.TryDequeue(out ICommentOperation op))
                    {
                        return op;
                    }
                }
            }
        }

        /// <summary>
        /// Move all operations from the queue to the revert stack.
        /// The last operation taken from the queue may not have been processed yet, so the caller supplies it
        /// to be reverted as well. The next operation batch assumes that nothing has been
        /// done for the last operation and applies it again.
        /// </summary>
        public void MoveToRevert(ICommentOperation lastRevertOperation)
        {
            lock (commentOperationsLock)
            {
                // The last operation is pushed first, so it is popped last and reverted after the
                // operations queued after it.
                if (lastRevertOperation != null)
                {
                    // Assume that the last operation in the queue has not been applied.
                    revertOperations.Push(lastRevertOperation);
                }

                // Each push reverses order: the most recently queued operation ends on top and is
                // reverted first.
                while (commentOperations.TryDequeue(out ICommentOperation op))
                {
                    revertOperations.Push(op);
                }
            }
        }
    }
}
