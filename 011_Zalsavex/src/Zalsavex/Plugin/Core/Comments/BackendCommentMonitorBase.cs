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
    /// Central service that monitors comments in a project (comment repository), listens to backend
    /// comment changes and replicates them in Rhino comments (comment repository).
    /// </summary>
    public abstract class BackendCommentMonitorBase<TKey> : IDisposable
    {
        protected readonly ILogger logger;
        protected readonly ITransport transport;
        protected readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;

        private readonly CommentRepositoryBase<TKey> commentsRepository;
        private readonly ICommentOperationScheduler scheduler;

        private readonly IBackendNotificationService notifications;
        private SubscriptionToken commentSubscriptionToken;
        private SubscriptionToken deletedSubscriptionToken;
        private DomainProject monitoredProject;

        /// <summary>
        /// Starts as true, so no backend comment change reaches the repository until a caller
        /// unpauses the monitor.
        /// </summary>
        public bool IsPaused { get; set; } = true;

        protected abstract bool IsCommentNotSupported(DomainComment comment);

        protected abstract Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment);

        /// <summary>
        /// Get the assetId that a ALMETIA comment belongs to.
        /// </summary>
        /// <param name="comment">A ALMETIA comment</param>
        /// <returns>A guid of the assetId the comment belongs to.</returns>
        protected abstract Guid GetCommentAsset(DomainComment comment);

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
            StopMonitoring();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Start monitoring comments for the supplied project.
        /// </summary>
        public void StartMonitoring(DomainProject project)
        {
            // Calling again with the same project keeps the existing subscriptions instead of
            // subscribing twice; a null project throws even when nothing is being monitored yet.
            if (monitoredProject?.Equals(project.ThrowIfNull(nameof(project))) ?? false)
            {
                // Already monitoring this project.
                return;
            }

            // Stop monitoring if it is already monitoring an active project.
            StopMonitoring();

            // The project is recorded before subscribing so a repeat call for it returns early.
            monitoredProject = project;

            commentSubscriptionToken = notifications.SubscribeToProjectCommentUpdates(project, OnAlmetiaCommentUpdated);
            deletedSubscriptionToken = notifications.SubscribeToProjectObjectDeleted(project, OnObjectDeleted);
        }

        /// <summary>
        /// Stops monitoring comments.
        /// </summary>
        public void StopMonitoring()
        {
            // Safe to call when nothing is subscribed; every token is nulled so a second call or
            // Dispose does nothing.
            commentSubscriptionToken?.Dispose();
            commentSubscriptionToken = null;

            deletedSubscriptionToken?.Dispose();
            deletedSubscriptionToken = null;

            monitoredProject = null;
        }

        /// <summary>
        /// Starts background operation to pull all the comments from Hive backend for all the assets for the supplied
        /// project.
        /// </summary>
        public async Task RequestAlmetiaCommentsFromBackend(DomainProject project, IEnumerable<Guid> assetIds, CancellationToken cancellationToken)
        {
            // With Zalsavex 2 the fetch is skipped entirely and the repository is left as it is.
            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                logger.LogDebug("Skipping comment fetch for Zalsavex 2.0; comments API is not implemented.");
                return;
            }
            try
            {
                // All assets are requested at once; a single failing request fails the whole batch
                // and only gets logged, so no asset is applied.
                CommentsWithRelations[] commentsWithRelations = await Task.WhenAll(assetIds
                    .Select(i => transport.GetCommentsWithRelations(project, i, cancellationToken: cancellationToken)));

                // A cancellation that arrives after every request has finished still discards the
                // results.
                if (!cancellationToken.IsCancellationRequested)
                {
                    commentsWithRelations.ForEach(cwr => OnAlmetiaCommentsUpdated2(cwr, cancellationToken));
                }
            }
            catch (OperationCanceledException ex)
            {
                logger.LogDebug(ex, "Requesting Almetia comments from Hive was cancelled.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Encountered error GetAssetComments.");
            }
        }

        /// <summary>
        /// Used to refresh comments in the repository with new comments supplied from a server event.
        /// </summary>
        public void RefreshComments(IList<DomainComment> comments)
        {
            OnAlmetiaCommentsUpdated(comments);
        }

        /// <summary>
        /// Called when comments have been updated in the backend with a rpc request/response.
        /// </summary>
        private void OnAlmetiaCommentsUpdated2(CommentsWithRelations commentsWithRelations, CancellationToken cancellationToken)
        {
            // While paused, fetched results are dropped, not held back for later.
            if (IsPaused)
            {
                return;
            }

            var almetiaComments = commentsWithRelations.Comments;

            logger.LogDebug("Comments updated, got {Count} comments.", almetiaComments.Count);

            var addedComments = new List<(DomainComment root, List<DomainComment> replies, CommentSources sources)>();
            // Only comments with no target object are roots; anything else is treated as a reply
            // and grouped under the root whose ObjectId it targets.
            foreach (var rootComment in almetiaComments.Where(comment => !comment.TargetObjectId.HasValue))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var replies = almetiaComments.Where(r => r.TargetObjectId == rootComment.ObjectId).ToList();

                var pluginComment = commentsRepository.Find(rootComment);

                if (pluginComment != null)
                {
                    // Comment already exists in repository.
                    if (IsCommentNotSupported(rootComment))
                    {
                        // A comment that already exists locally but is no longer supported is
                        // removed rather than updated.
                        scheduler.DeleteComment(pluginComment);
                    }
                    else
                    {
                        scheduler.ModifyComment(pluginComment, rootComment, replies, GetCommentSources(commentsWithRelations, rootComment));
                    }
                }
                else
                {
                    // New comment
                    if (!IsCommentNotSupported(rootComment))
                    {
                        // A null reply list stands for no replies, so an empty list is never
                        // passed on.
                        addedComments.Add((rootComment, replies.Count > 0 ? replies : null, GetCommentSources(commentsWithRelations, rootComment)));
                    }
                }
            }

            // Create new comments with a single display conduit refresh.
            if (addedComments.Count > 0)
            {
                // New comments are created together in one batch; existing ones are modified one
                // at a time inside the loop.
                scheduler.CreateCommentsBatch(addedComments);
            }
        }

        /// <summary>
        /// Called when comments have been updated in the backent with a notification.
        /// Same as <see cref="OnAlmetiaCommentsUpdated2"/> but called with an object containing all the comments.
        /// </summary>
        private void OnAlmetiaCommentsUpdated(IList<DomainComment> comments)
        {
            if (IsPaused)
            {
                return;
            }

            logger.LogDebug("Comments updated, got {Count} comments.", comments.Count);

            var addedComments = new List<(DomainComment root, List<DomainComment> replies, CommentSources sources)>();
            foreach (var rootComment in comments.Where(comment => !comment.TargetObjectId.HasValue))
            {
                var replies = comments.Where(r => r.TargetObjectId == rootComment.ObjectId).ToList();

                var pluginComment = commentsRepository.Find(rootComment);

                if (pluginComment != null)
                {
                    // Comment already exists in repository.
                    if (IsCommentNotSupported(rootComment))
                    {
                        scheduler.DeleteComment(pluginComment);
                    }
                    else
                    {
                        // Unlike the fetch path, notifications carry no relation map, so sources
                        // are passed as null.
                        scheduler.ModifyComment(pluginComment, rootComment, replies, null);
                    }
                }
                else
                {
                    // New comment
                    if (!IsCommentNotSupported(rootComment))
                    {
                        addedComments.Add((rootComment, replies.Count > 0 ? replies : null, null));
                    }
                }
            }

            // Create new comments with a single display conduit refresh.
            if (addedComments.Count > 0)
            {
                scheduler.CreateCommentsBatch(addedComments);
            }
        }

        /// <summary>
        /// Called when comments (root or reply) have been created or modified in the backend.
        /// Adds/modifies the comment locally.
        /// </summary>
        private void OnAlmetiaCommentUpdated(DomainProject project, DomainComment comment)
        {
            if (IsPaused)
            {
                return;
            }
            // ModifiedBy is logged if present, otherwise the creator.
            logger.LogDebug("Comment update, got \"{Id}\" \"{Content}\" by \"{Author}\".", comment.ObjectId, comment.Content, comment.ModifiedBy ?? comment.CreatedBy);

            // A target point marks a root comment and takes priority over a target object id.
            if (comment.TargetPoint.HasValue)
            {
                // Root level comment
                _ = ProcessCommentUpdate(project, comment, null, true).ContinueWith(
                    t => logger.LogError(t.Exception, "Encountered error processing comment update {CommentId}.", comment.ObjectId),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (comment.TargetObjectId.HasValue)
            {
                // Reply to a comment
                ProcessReplyUpdate(comment);
            }
            else
            {
                logger.LogError("Unknown comment target: neither TargetPoint nor TargetObjectId set for comment {CommentId}.", comment.ObjectId);
            }
        }

        /// <summary>
        /// Called when a backend delete notification is received. Handles comment and reply deletions.
        /// </summary>
        private void OnObjectDeleted(DomainDeletedObject deletedObject)
        {
            // Only deletions of object type 5 are treated as comment deletions.
            if (!IsDeletedCommentObjectType(deletedObject.DeletedObjectType) || IsPaused)
            {
                return;
            }

            var objectId = deletedObject.ObjectId;

            // A deletion for an id that is not in the repository is ignored.
            var comment = commentsRepository.Comments.FirstOrDefault(c => c.ObjectId == objectId);
            if (comment == null)
            {
                return;
            }

            if (comment.TargetPoint.HasValue)
            {
                // Root comment deleted
                var pluginComment = commentsRepository.Find(objectId);
                if (pluginComment != null)
                {
                    scheduler.DeleteComment(pluginComment);
                }
            }
            else if (comment.TargetObjectId.HasValue)
            {
                // Reply deleted
                var parentComment = commentsRepository.Find(comment.TargetObjectId.Value);
                if (parentComment != null)
                {
                    scheduler.DeleteReply(parentComment, comment);
                }
            }
        }

        /// <summary>
        /// Object type 5 is the only type handled as a comment deletion.
        /// </summary>
        private static bool IsDeletedCommentObjectType(uint deletedObjectType) =>
            deletedObjectType == 5u;

        /// <summary>
        /// Create and add a new comment, update existing comment or remove existing comment if the new comment is not supported.
        /// </summary>
        private async Task ProcessCommentUpdate(DomainProject project, DomainComment comment, List<DomainComment> replies, bool useExistingReplies)
        {
            var existingPluginComment = commentsRepository.Find(comment);
            if (existingPluginComment != null)
            {
                // Comment already exists in repository.
                if (IsCommentNotSupported(comment))
                {
                    scheduler.DeleteComment(existingPluginComment);
                }
                else
                {
                    // Only fetched replies from backend are supplied from the client, other call don't supply any replies but at that point Rhino comments replies should alredy be added.
                    if (useExistingReplies)
                    {
                        // When asked to, the replies already held locally replace the supplied
                        // ones so a root update keeps its replies.
                        replies = existingPluginComment.Replies.ToList();
                    }

                    var sources = await FetchSourcesForComment(project, comment);
                    scheduler.ModifyComment(existingPluginComment, comment, replies, sources);
                }
            }
            else
            {
                // New comment
                if (IsCommentNotSupported(comment))
                {
                    return;
                }

                var sources = await FetchSourcesForComment(project, comment);
                scheduler.CreateComment(comment, replies, sources);
            }
        }

        /// <summary>
        /// Create or update a comment reply (comment with targetObjectId)
        /// </summary>
        private void ProcessReplyUpdate(DomainComment reply)
        {
            // A reply whose target is missing or empty cannot be attached and is dropped.
            if (!reply.TargetObjectId.HasValue || reply.TargetObjectId.Value == Guid.Empty)
            {
                // A comment reply without any target object id is not valid.
                return;
            }

            var parentPluginComment = commentsRepository.Find(reply.TargetObjectId.Value);
            // A reply whose parent is not in the repository is ignored; it is not buffered until
            // the parent arrives.
            if (parentPluginComment != null)
            {
                if (IsCommentNotSupported(reply))
                {
                    scheduler.DeleteReply(parentPluginComment, reply);
                }
                else
                {
                    // Parent already exists in repository.
                    if (parentPluginComment.Replies.Any(r => r.ObjectId == reply.ObjectId))
                    {
                        // Reply already exist in repository.
                        scheduler.ModifyReply(parentPluginComment, reply);
                    }
                    else
                    {
                        // New reply
                        scheduler.CreateReply(parentPluginComment, reply);
                    }
                }
            }
        }

        /// <summary>
        /// Extract the board IDs from a ALMETIA comments relations map.
        /// </summary>
        private static CommentSources GetCommentSources(CommentsWithRelations commentsWithRelations, DomainComment rootComment)
        {
            if (!commentsWithRelations.BoardIds.TryGetValue(rootComment.ObjectId, out List<Guid> commentBoardIdsList))
            {
                return null;
            }
            // The asset the comments were fetched for is removed, so only other boards count as
            // sources.
            return new CommentSources(commentBoardIdsList.Where(id => id != commentsWithRelations.AssetId));
        }

        /// <summary>
        /// Returns null when no sources apply: Zalsavex 2, no asset for the comment, or no other
        /// boards and no instances.
        /// </summary>
        private async Task<CommentSources> FetchSourcesForComment(DomainProject project, DomainComment almetiaComment)
        {
            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                return null;
            }
            var commentAssetId = GetCommentAsset(almetiaComment);
            if (commentAssetId == Guid.Empty)
            {
                return null;
            }
            DomainAssetRelations relations = await transport.GetAssetRelations(project, commentAssetId);
            // The comment's own asset is removed from the board list, as in GetCommentSources.
            List<Guid> boardIds = relations.BoardIds
                .Where(id => id != commentAssetId)
                .ToList();
            if (boardIds.Count == 0 && relations.InstanceIds.Count == 0)
            {
                return null;
            }
            var sources = new CommentSources(boardIds);
            foreach (Guid instanceId in relations.InstanceIds)
            {
                sources.AssetInstances.Add(instanceId);
            }
            return sources;
        }
    }
}
