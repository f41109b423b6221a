/*
 * Thread-safe FIFO of pending comment operations, plus a LIFO stack of operations to undo. Enqueue
 * adds under a lock and releases one semaphore count. Dequeue waits for a count and then takes the
 * head. MoveToRevert drains every pending item onto the undo stack.
 */
using System.Collections.Concurrent;

namespace Zalsavex.Plugin.Core.Comments;

public class CommentOperationsQueue
{
    private readonly ConcurrentQueue<ICommentOperation> commentOperations = new();
    private readonly ConcurrentStack<ICommentOperation> revertOperations = new();
    private readonly SemaphoreSlim enqueueSignal = new(0);
    private readonly object commentOperationsLock = new();

    public ConcurrentStack<ICommentOperation> RevertOperations => revertOperations;

    public int Count => commentOperations.Count;

    public Task Enqueue(ICommentOperation commentOperation)
    {
        lock (commentOperationsLock)
        {
            commentOperations.Enqueue(commentOperation);
        }

        enqueueSignal.Release();

        return Task.CompletedTask;
    }

    public async Task<ICommentOperation> Dequeue(CancellationToken cancellationToken)
    {
        while (true)
        {
            await enqueueSignal.WaitAsync(cancellationToken);

            lock (commentOperationsLock)
            {
                // After MoveToRevert drains the queue, the semaphore still holds counts for the
                // removed items. An empty TryDequeue therefore just loops back and waits again.
                if (commentOperations.TryDequeue(out var operation))
                {
                    return operation;
                }
            }
        }
    }


    public void MoveToRevert(ICommentOperation? lastRevertOperation)
    {
        lock (commentOperationsLock)
        {
            if (lastRevertOperation != null)
            {
                revertOperations.Push(lastRevertOperation);
            }

            // Pending items are pushed after the given operation and in queue order, so they pop
            // last-queued first.
            while (commentOperations.TryDequeue(out var operation))
            {
                revertOperations.Push(operation);
            }
        }
    }
}
