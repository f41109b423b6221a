/*
 * Keeps the in-memory list of plugin comments and a list of those deleted, and raises
 * CommentChanged after each add, modify or delete of a comment or reply so listeners can track
 * local state. Lookups match on RootCommentId, and subclasses add PluginFind for their own key
 * type. Comments flattens every plugin comment's FlatComments, and CommentSources maps root ids to
 * their non-empty sources.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments
{
    public abstract class CommentRepositoryBase<TKey> : ICommentsRepository
    {
        public event EventHandler<CommentChangedEventArgs>? CommentChanged;
        public event EventHandler? CommentsCleared;

        public IEnumerable<DomainComment> Comments => pluginComments.SelectMany(p => p.FlatComments);

        public List<PluginComment> DeletedComments => deletedComments;
        
        /// <summary>
        /// Skips comments that have no root id or whose sources are null or empty. ToDictionary
        /// throws if two plugin comments share a root id.
        /// </summary>
        public Dictionary<Guid, CommentSources> CommentSources => pluginComments
            .Where(p => p.RootCommentId.HasValue && p.Sources is { IsEmpty: false })
            .ToDictionary(p => p.RootCommentId!.Value, p => p.Sources!);
        
        public void Clear()
        {
            pluginComments.Clear();
            deletedComments.Clear();
            // Clearing raises CommentsCleared, not CommentChanged.
            CommentsCleared?.Invoke(this, EventArgs.Empty);
        }

        public void Add(PluginComment comment)
        {
            // No duplicate check: adding the same comment twice stores it twice.
            pluginComments.Add(comment);
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment));
        }

        public void AddReply(PluginComment comment, DomainComment reply)
        {
            comment.AddReply(reply);
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment, reply));
        }

        public void AddReplyIfNotExists(PluginComment comment, DomainComment reply)
        {
            if (comment.Replies.Any(r => r.ObjectId == reply.ObjectId) == false)
            {
                comment.AddReply(reply);
            }
            // The Create event is raised even when the reply already existed and nothing was
            // added.
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment, reply));
        }

        public void Delete(PluginComment comment)
        {
            // Add to deleted comments list only if it was actually removed
            if (pluginComments.Remove(comment))
            {
                deletedComments.Add(comment);
                CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Delete, comment));
            }
        }

        public void DeleteReply(PluginComment comment, DomainComment reply)
        {
            comment.RemoveReply(reply);
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Delete, comment, reply));
        }

        public void Modify(PluginComment comment)
        {
            // FindIndex returns -1 when no comment has this root id, and the indexer then throws
            // ArgumentOutOfRangeException. Modify therefore requires an existing entry, which it
            // swaps for the passed instance.
            var commentIndex = pluginComments.FindIndex(c => c.RootCommentId == comment.RootCommentId);
            pluginComments[commentIndex] = comment;
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Modify, comment));
        }

        public void ModifyReply(PluginComment comment, DomainComment reply)
        {
            comment.UpdateReply(reply);
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Modify, comment, reply));
        }

        /// <summary>
        /// Returns the first match, or null if none matches.
        /// </summary>
        public PluginComment? Find(Guid rootCommentObjectId) => pluginComments.Find(c => c.RootCommentId == rootCommentObjectId);
        public PluginComment? Find(DomainComment comment) => Find(comment.ObjectId);
        public PluginComment? Find(PluginComment comment)
        {
            // A comment without a root id returns null instead of matching stored comments that
            // also lack one.
            return comment.RootCommentId == null ? null : Find(comment.RootCommentId.Value);
        }

        public bool Any() => pluginComments.Count > 0;

        /// <summary>
        /// Protected so subclasses can implement PluginFind over the same list.
        /// </summary>
        protected readonly List<PluginComment> pluginComments = [];
        protected readonly List<PluginComment> deletedComments = new();

        public abstract PluginComment? PluginFind(TKey key);
    }
}
