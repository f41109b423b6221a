using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
	/// <summary>
	/// Encapsulates request queueing.
	/// </summary>
	public class CommentOperationsQueue
	{
		public ConcurrentStack<ICommentOperation> RevertOperations => revertOperations;

		public int Count => commentOperations.Count;

		/// <summary>
		/// Enqueues an operation with a signal that an item is available in the queue.
		/// </summary>
		public Task Enqueue(ICommentOperation commentOperation)
		{
			// The lock pairs with Dequeue and MoveToRevert so an item is never both taken and
			// moved to revert.
			lock (commentOperationsLock)
				commentOperations.Enqueue(commentOperation);

			// 1. Signal
			enqueueSignal.Release();

			return Task.CompletedTask;
		}

		/// <summary>
		/// Dequeue operation with awaiting the enqueue signal when queue is empty.
		/// </summary>
		public async Task<ICommentOperation> Dequeue(CancellationToken cancellationToken)
		{
			while (true)
			{
				// 2. Wait for a signal
				await enqueueSignal.WaitAsync(cancellationToken);
				lock (commentOperationsLock)
					if (commentOperations.TryDequeue(out var operation))
						return operation;
				// We got the signal, but lost the race to another thread to
				// take the item. Loop around and wait again.
			}
		}

		public void MoveToRevert(ICommentOperation lastRevertOperation)
		{
			lock (commentOperationsLock)
			{
				if (lastRevertOperation != null)
					revertOperations.Push(lastRevertOperation);

				// Pending operations are pushed after the failed one, so popping reverts the
				// latest queued first and the failed operation last.
				while (commentOperations.TryDequeue(out var operation))
					revertOperations.Push(operation);
			}
		}

		readonly ConcurrentQueue<ICommentOperation> commentOperations = new ConcurrentQueue<ICommentOperation>();
		readonly ConcurrentStack<ICommentOperation> revertOperations = new ConcurrentStack<ICommentOperation>();
		/// <summary>
		/// Starts at zero so Dequeue waits until something is enqueued.
		/// </summary>
		readonly SemaphoreSlim enqueueSignal = new SemaphoreSlim(0);

		readonly object commentOperationsLock = new object();
	}
}
