/*
 * Watches one backend project for comment changes and object deletions, and turns each change into
 * calls on the comment operation scheduler that create, modify or delete plugin comments and
 * replies. StartMonitoring subscribes through the notification service, and StopMonitoring
 * disposes those subscriptions. Bulk updates come either from RequestAlmetiaCommentsFromBackend,
 * which fetches comments with relations for each asset, or from RefreshComments. In both, root
 * comments are those with a TargetPoint, and replies are matched to a root by TargetObjectId. The
 * repository tells whether a plugin comment already exists, and the derived class's
 * IsCommentNotSupported decides whether an existing comment is deleted or a new one skipped.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
	/// <summary>
	/// Provide implementation for monitoring and processing comments uploaded or changed within the application core.
	/// </summary>
	/// <typeparam name="TKey">
	/// The type used for a comment key; for example a Int32 FileId in case of a Vault plugin or a string Remark Id
	/// in case of an AVT plugin.
	/// </typeparam>
	public abstract class BackendCommentMonitorBase<TKey> : IDisposable
	{
		protected readonly ILogger logger;
		protected readonly ITransport transport;
		protected readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
		private readonly CommentRepositoryBase<TKey> commentsRepository;
		private readonly ICommentOperationScheduler scheduler;
		private readonly IBackendNotificationService notifications;

		/// <summary>
		/// Starts true, so every handler does nothing until a caller unpauses; events received
		/// while paused are dropped, not held back.
		/// </summary>
		public bool IsPaused { get; set; } = true;

		private SubscriptionToken commentSubscriptionToken;
		private SubscriptionToken deletedSubscriptionToken;
		/// <summary>
		/// The project whose subscriptions are active; null whenever nothing is being monitored.
		/// </summary>
		DomainProject monitoredProject;

		protected BackendCommentMonitorBase(
			CommentRepositoryBase<TKey> commentsRepository,
			ICommentOperationScheduler scheduler,
			ITransport transport,
			IBackendNotificationService notifications,
			IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
			ILogger logger)
		{
			this.commentsRepository = commentsRepository.ThrowIfNull(nameof(commentsRepository));
			this.scheduler = scheduler.ThrowIfNull(nameof(scheduler));
			this.transport = transport.ThrowIfNull(nameof(transport));
			this.notifications = notifications.ThrowIfNull(nameof(notifications));
			this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
			this.logger = logger.ThrowIfNull(nameof(logger));
		}

		public void Dispose()
		{
			// Only releases the subscriptions; the repository, scheduler and transport are not
			// disposed here.
			StopMonitoring();

			GC.SuppressFinalize(this);
		}

		public void StartMonitoring(DomainProject project)
		{
			// Calling again with an equal project keeps the current subscriptions instead of
			// resubscribing.
			if (monitoredProject?.Equals(project.ThrowIfNull(nameof(project))) == true)
				return;

			// Any earlier project's subscriptions are released first, so at most one project is
			// monitored at a time.
			StopMonitoring();

			monitoredProject = project;

			commentSubscriptionToken = notifications.SubscribeToProjectCommentUpdates(project, OnAlmetiaCommentUpdated);
			deletedSubscriptionToken = notifications.SubscribeToProjectObjectDeleted(project, OnObjectDeleted);
		}

		public void StopMonitoring()
		{
			commentSubscriptionToken?.Dispose();
			commentSubscriptionToken = null;

			deletedSubscriptionToken?.Dispose();
			deletedSubscriptionToken = null;

			monitoredProject = null;
		}

		public async Task RequestAlmetiaCommentsFromBackend(DomainProject project, IEnumerable<Guid> assetIds, CancellationToken cancellationToken)
		{
			// The option is read on each call from the options monitor, so a configuration change
			// applies to the next request.
			if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
			{
				logger.LogDebug("Skipping comment fetch for Zalsavex 2.0; comments API is not implemented.");
				return;
			}

			try
			{
				// Select is lazy; Task.WhenAll enumerates it, starting one request per asset so
				// they run concurrently, and returns results in asset order.
				var tasks = assetIds.Select(i => transport.GetCommentsWithRelations(project, i, cancellationToken: cancellationToken));

				var cwrs = await Task.WhenAll(tasks);

				// Results that arrive after cancellation are discarded; otherwise they are
				// processed one asset at a time.
				if (cancellationToken.IsCancellationRequested == false)
					cwrs.ForEach(cwr => OnAlmetiaCommentsUpdated2(cwr, cancellationToken));
			}
			catch (OperationCanceledException ex)
			{
				// Cancellation, including the per-root check in OnAlmetiaCommentsUpdated2, ends
				// here quietly; comments scheduled before it stay scheduled.
				logger.LogDebug(ex, "Requesting Almetia comments from Hive was cancelled.");
			}
			catch (Exception ex)
			{
				// Other failures are logged and not rethrown, so the returned task still completes
				// successfully.
				logger.LogError(ex, $"Encountered error {nameof(transport.GetAssetComments)}.");
			}
		}

		public void RefreshComments(IList<DomainComment> comments)
		{
			OnAlmetiaCommentsUpdated(comments);
		}

		/// <summary>
		/// Example: comments [A with TargetPoint, B with TargetObjectId = A.ObjectId]. A is the
		/// only root and [B] are its replies. If A is unknown and supported, it joins the batch
		/// with [B]. With no replies it joins with null rather than an empty list.
		/// </summary>
		void OnAlmetiaCommentsUpdated2(CommentsWithRelations commentsWithRelations, CancellationToken cancellationToken)
		{
			if (IsPaused)
				return;

			var comments = commentsWithRelations.Comments;
			logger.LogDebug("Comments updated, got {Count} comments.", comments.Count);

			var newComments = new List<(DomainComment, List<DomainComment>, CommentSources)>();

			// Replies are not handled on their own here; they only travel with their root comment.
			foreach (var rootComment in comments.Where(c => c.TargetPoint != null))
			{
				cancellationToken.ThrowIfCancellationRequested();

				// The whole list is scanned once per root, so the work grows with roots times
				// comments.
				var replies = comments.Where(r => r.TargetObjectId == rootComment.ObjectId).ToList();

				var existingComment = commentsRepository.Find(rootComment);
				if (existingComment != null)
				{
					if (IsCommentNotSupported(rootComment))
					{
						scheduler.DeleteComment(existingComment);
					}
					else
					{
						// Sources come from the already fetched relations, so no further transport
						// call is made here.
						var sources = GetCommentSources(commentsWithRelations, rootComment);
						scheduler.ModifyComment(existingComment, rootComment, replies, sources);
					}
				}
				else if (!IsCommentNotSupported(rootComment))
				{
					var sources = GetCommentSources(commentsWithRelations, rootComment);
					newComments.Add((rootComment, replies.Count > 0 ? replies : null, sources));
				}
			}

			// New comments are collected and handed to the scheduler as one batch after all
			// modifications and deletions have been scheduled.
			if (newComments.Count > 0)
				scheduler.CreateCommentsBatch(newComments);
		}

		/// <summary>
		/// Same flow as OnAlmetiaCommentsUpdated2, but without cancellation checks and with null
		/// sources for every comment.
		/// </summary>
		void OnAlmetiaCommentsUpdated(IList<DomainComment> comments)
		{
			if (IsPaused)
				return;

			logger.LogDebug("Comments updated, got {Count} comments.", comments.Count);

			var newComments = new List<(DomainComment, List<DomainComment>, CommentSources)>();

			foreach (var rootComment in comments.Where(c => c.TargetPoint != null))
			{
				var replies = comments.Where(r => r.TargetObjectId == rootComment.ObjectId).ToList();

				var existingComment = commentsRepository.Find(rootComment);
				if (existingComment != null)
				{
					if (IsCommentNotSupported(rootComment))
						scheduler.DeleteComment(existingComment);
					else
						scheduler.ModifyComment(existingComment, rootComment, replies, null);
				}
				else if (!IsCommentNotSupported(rootComment))
				{
					newComments.Add((rootComment, replies.Count > 0 ? replies : null, null));
				}
			}

			if (newComments.Count > 0)
				scheduler.CreateCommentsBatch(newComments);
		}

		void OnAlmetiaCommentUpdated(DomainProject project, DomainComment comment)
		{
			if (IsPaused)
				return;

			logger.LogDebug("Comment update, got \"{Id}\" \"{Content}\" by \"{Author}\".",
				comment.ObjectId, comment.Content, comment.ModifiedBy ?? comment.CreatedBy);

			if (comment.TargetPoint != null)
			{
				// Fire-and-forget: the handler returns before sources are fetched, and the
				// continuation only logs when the task faults.
				ProcessCommentUpdate(project, comment, null, true).ContinueWith(
					t => logger.LogError(t.Exception, "Processing update of comment {CommentId} failed.", comment.ObjectId),
					TaskContinuationOptions.OnlyOnFaulted);
			}
			else if (comment.TargetObjectId != null)
			{
				// A comment without a TargetPoint but with a target object is treated as a reply
				// to that object.
				ProcessReplyUpdate(comment);
			}
			else
			{
				logger.LogError("Unknown comment target: neither TargetPoint nor TargetObjectId set for comment {CommentId}.",
					comment.ObjectId);
			}
		}

		void OnObjectDeleted(DomainDeletedObject deletedObject)
		{
			// Only deletions of the comment object type are handled; others, and all deletions
			// while paused, are ignored.
			if (!IsDeletedCommentObjectType(deletedObject.DeletedObjectType) || IsPaused)
				return;

			var deletedObjectId = deletedObject.ObjectId;
			// The repository's domain comments tell whether the deleted object was a root or a
			// reply; an unknown id is ignored.
			var comment = commentsRepository.Comments.FirstOrDefault(c => c.ObjectId == deletedObjectId);
			if (comment == null)
				return;

			if (comment.TargetPoint != null)
			{
				var pluginComment = commentsRepository.Find(deletedObjectId);
				if (pluginComment != null)
					scheduler.DeleteComment(pluginComment);
			}
			else if (comment.TargetObjectId != null)
			{
				// A reply's parent is looked up by the reply's TargetObjectId; if the parent is
				// not known, nothing is scheduled.
				var parentPluginComment = commentsRepository.Find(comment.TargetObjectId.Value);
				if (parentPluginComment != null)
					scheduler.DeleteReply(parentPluginComment, comment);
			}
		}

		/// <summary>
		/// Object type indicating a deleted comment. This is considered an internal Almetia implementation detail.
		/// </summary>
		private static bool IsDeletedCommentObjectType(uint deletedObjectType)
		{
			return deletedObjectType == 5u;
		}

		/// <summary>
		/// Decided by the derived class; an unsupported comment is deleted when it already exists
		/// and skipped when it is new.
		/// </summary>
		protected abstract bool IsCommentNotSupported(DomainComment comment);

		async Task ProcessCommentUpdate(DomainProject project, DomainComment comment, List<DomainComment> replies, bool useExistingReplies)
		{
			var existingPluginComment = commentsRepository.Find(comment);

			if (existingPluginComment != null)
            {
				if (IsCommentNotSupported(comment))
				{
					scheduler.DeleteComment(existingPluginComment);
				}
				else
                {
					// With useExistingReplies, the given replies are replaced by the plugin
					// comment's current replies, so updating a root keeps them.
					if (useExistingReplies)
						replies = existingPluginComment.Replies.ToList();

					var sources = await FetchSourcesForComment(project, comment);

					scheduler.ModifyComment(existingPluginComment, comment, replies, sources);
				}
			}
			else
            {
				if (IsCommentNotSupported(comment))
					return;

				var sources = await FetchSourcesForComment(project, comment);

				// For a new comment the replies are passed as given, which is null when called
				// from OnAlmetiaCommentUpdated.
				scheduler.CreateComment(comment, replies, sources);
			}
        }

		void ProcessReplyUpdate(DomainComment reply)
		{
			// Replies with no parent id or an empty Guid are ignored.
			if (reply.TargetObjectId == null || reply.TargetObjectId.Value == Guid.Empty)
				return;

			// If the parent is not in the repository the reply is dropped. Otherwise an
			// unsupported reply is deleted, a known reply ObjectId is modified, and any other
			// reply is created.
			var existingComment = commentsRepository.Find(reply.TargetObjectId.Value);
			if (existingComment != null)
			{
				if (IsCommentNotSupported(reply))
				{
					scheduler.DeleteReply(existingComment, reply);
				}
				else if (existingComment.Replies.Any(r => r.ObjectId == reply.ObjectId))
					scheduler.ModifyReply(existingComment, reply);
				else
					scheduler.CreateReply(existingComment, reply);
			}
		}

        private static CommentSources GetCommentSources(CommentsWithRelations commentsWithRelations, DomainComment rootComment)
		{
			// Returns null when the relations hold no board entry for this comment.
			if (!commentsWithRelations.BoardIds.TryGetValue(rootComment.ObjectId, out var boardIds))
				return null;

			// Example: board ids {asset, b1, b2} give sources {b1, b2}. Unlike
			// FetchSourcesForComment, a list holding only the asset still yields an empty
			// CommentSources, not null.
			return new CommentSources(boardIds.Where(id => id != commentsWithRelations.AssetId));
		}

		protected abstract Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment);
		/// <summary>
		/// The asset of a comment; Guid.Empty makes FetchSourcesForComment return null without a
		/// transport call.
		/// </summary>
		protected abstract Guid GetCommentAsset(DomainComment comment);

		private async Task<CommentSources> FetchSourcesForComment(DomainProject project, DomainComment almetiaComment)
		{
			// Sources are not fetched for Zalsavex 2, so its comments get null sources.
			if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
				return null;

            var commentAssetId = GetCommentAsset(almetiaComment);
			if (commentAssetId == Guid.Empty)
				return null;

			// Uses CancellationToken.None, so this request cannot be cancelled by the caller.
			var assetRelations = await transport.GetAssetRelations(project, commentAssetId, CancellationToken.None);

            var sources = assetRelations.BoardIds
				.Where(id => id != commentAssetId)
				.ToList();

            // Example: boards {asset} with no instances gives null; boards {asset, b1} with
            // instances {i1} gives sources [b1] plus asset instance i1.
            if (sources.Count == 0 && assetRelations.InstanceIds.Count == 0)
				return null;

			var commentSources = new CommentSources(sources);
			foreach (var instanceId in assetRelations.InstanceIds)
				commentSources.AssetInstances.Add(instanceId);

			return commentSources;
		}
	}
}
