/*
 * Base for a scheduler that runs comment operations one at a time on a background loop and rolls
 * back after a failure. Schedule calls Begin and enqueues. ExecuteOperationsAsync, started by
 * StartNew, dequeues each operation, executes it, then invokes ProcessPendingCommentsAction. When
 * an operation throws, it and every operation still queued move to a revert stack, and the derived
 * class handles the failure. Their revert operations then run, and RevertPerformed fires. Derived
 * classes implement the create, modify and delete entry points for comments and replies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments
{
	public abstract class CommentOperationsSchedulerBase : ICommentOperationScheduler, IDisposable
	{
		protected readonly ILogger logger;
		/// <summary>
		/// Replaced together with the queue on each StartNew.
		/// </summary>
		CancellationTokenSource cts;
		CommentOperationsQueue commentOperations = new CommentOperationsQueue();

		protected ITransport transport;

		/// <summary>
		/// Invoked on the loop after each operation that succeeds.
		/// </summary>
		public Action ProcessPendingCommentsAction;

		internal Action RevertPerformed;

		public abstract void CreateComment(DomainComment almetiaComment, List<DomainComment> replies, CommentSources sources);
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

		protected CommentOperationsSchedulerBase(ITransport transport, ILogger logger)
		{
			transport.ThrowIfNull(nameof(transport));
			logger.ThrowIfNull(nameof(logger));

			this.transport = transport;
			this.logger = logger;

			// The loop starts at construction, so operations can be scheduled right away.
			StartNew();
		}

		public void Dispose()
		{
			cts?.Cancel();

			cts?.Dispose();
			GC.SuppressFinalize(this);
		}

		public virtual void CreateCommentsBatch(IEnumerable<(DomainComment, List<DomainComment>, CommentSources)> comments)
		{
			foreach (var (almetiaComment, replies, sources) in comments)
				CreateComment(almetiaComment, replies, sources);
		}

		public void StartNew()
		{
			// The previous source is handed to QueueCancel; on the first call from the constructor
			// it is still null.
			cts.QueueCancel(null);

			cts = new CancellationTokenSource();
			commentOperations = new CommentOperationsQueue();

			// Not awaited; the loop runs until its token is cancelled and logs its own exceptions.
			ExecuteOperationsAsync(cts.Token);
		}

		public void Schedule(ICommentOperation operation)
		{
			// Begin runs on the caller's thread before the operation is queued.
			operation.Begin();

			commentOperations.Enqueue(operation);
		}

		async Task ExecuteOperationsAsync(CancellationToken cancellationToken)
		{
			try
			{
				while (cancellationToken.IsCancellationRequested == false)
				{
					var operation = await commentOperations.Dequeue(cancellationToken);

					try
					{
						// A cancellation exception counts as a failure only when this loop's token
						// is not cancelled; otherwise it reaches the outer handler and ends the
						// loop.
						await operation.Execute(cancellationToken);

						ProcessPendingCommentsAction?.Invoke();
					}
					catch (Exception ex) when (ex is OperationCanceledException == false || !cancellationToken.IsCancellationRequested)
					{
						//move all operations to the revert list
						commentOperations.MoveToRevert(operation);
						HandleFailedOperationError(operation);
						logger.LogError(ex, "Comment operation {Name} failed. Start revert.", operation.GetType().Name);
						// Reverts finish before the next operation is dequeued.
						await ExecuteRevertOperations(ex, cancellationToken);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				logger.LogTrace("Comment operations cancelled, remaining operations {Count}.", commentOperations.Count);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Unhandled exception during operation execution.");
			}
		}

		async Task ExecuteRevertOperations(Exception ex, CancellationToken cancellationToken)
		{
			// Operations are popped in reverse order of pushing. Example: failed A with B and C
			// queued are pushed as A, B, C, so reverts run for C, then B, then A.
			while (commentOperations.RevertOperations.TryPop(out var failedOperation))
			{
				var revertOperation = failedOperation.RevertOperation;
				if (revertOperation != null)
				{
					try
					{						
						revertOperation.Begin();
						await revertOperation.Execute(cancellationToken);
					}
					catch (Exception e) when (ex is OperationCanceledException == false || !cancellationToken.IsCancellationRequested)
					{
						// A failed revert is logged and the remaining reverts still run.
						logger.LogError(e, "Failed to execute revert operation {RevertName} for {Name}.", revertOperation.GetType().Name, failedOperation.GetType().Name);
					}
				}
			}

			RevertPerformed?.Invoke();
		}

		protected abstract void HandleFailedOperationError(ICommentOperation operation);
	}
}
