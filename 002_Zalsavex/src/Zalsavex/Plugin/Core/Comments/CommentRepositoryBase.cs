/*
 * In-memory store of root comments, each a PluginComment with its replies. It raises
 * CommentChanged, with a change type, for every add, delete, modify and reply change, and raises
 * CommentsCleared on Clear. Deleted roots are moved to a separate list rather than dropped.
 * Lookups match on RootCommentId, and subclasses add PluginFind for their own key type.
 */
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Comments;

public abstract class CommentRepositoryBase<TKey> : ICommentsRepository
{
    protected readonly List<PluginComment> pluginComments = new();
    protected readonly List<PluginComment> deletedComments = new();
    public abstract PluginComment PluginFind(TKey key);

    /// <summary>
    /// Flattens each root comment with its replies into one sequence of AlmetiaComment.
    /// </summary>
    public IEnumerable<AlmetiaComment> AlmetiaComments => pluginComments.SelectMany(p => p.FlatComments);

    public List<PluginComment> DeletedComments => deletedComments;

    public event EventHandler<CommentChangedEventArgs>? CommentChanged;
    public event EventHandler? CommentsCleared;

    public void Clear()
    {
        pluginComments.Clear();
        deletedComments.Clear();
        // Clear raises only CommentsCleared, with no per-comment Delete events.
        CommentsCleared?.Invoke(this, EventArgs.Empty);
    }

    public void Add(PluginComment comment)
    {
        pluginComments.Add(comment);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Create, comment));
    }

    public void AddReply(PluginComment comment, AlmetiaComment reply)
    {
        comment.AddReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Create, comment, reply));
    }

    public void AddReplyIfNotExists(PluginComment comment, AlmetiaComment reply)
    {
        if (!comment.Replies.Contains(reply))
        {
            comment.AddReply(reply);
        }

        // The Create event fires even when the reply was already present, so listeners are
        // notified again.
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Create, comment, reply));
    }


    public void Delete(PluginComment comment)
    {
        // The comment stays in deletedComments until Clear, and callers can read it through
        // DeletedComments.
        deletedComments.Add(comment);
        pluginComments.Remove(comment);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Delete, comment));
    }

    public void DeleteReply(PluginComment comment, AlmetiaComment reply)
    {
        comment.RemoveReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Delete, comment, reply));
    }

    public void Modify(PluginComment comment)
    {
        var existing = pluginComments.Find(c => c.RootCommentId == comment.RootCommentId);
        // Matches on RootCommentId and swaps in the new instance. With [A(id1), B(id2)], Modify(B'
        // with id2) gives idx 1 and replaces B. With no match, existing is null, IndexOf returns
        // -1 and the indexer throws ArgumentOutOfRangeException.
        var idx = pluginComments.IndexOf(existing);
        pluginComments[idx] = comment;
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Modify, comment));
    }

    public void ModifyReply(PluginComment comment, AlmetiaComment reply)
    {
        comment.UpdateReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(ChangeType.Modify, comment, reply));
    }

    public PluginComment Find(Guid almetiaObjectId) => pluginComments.Find(c => c.RootCommentId == almetiaObjectId);

    public PluginComment Find(AlmetiaComment comment) => Find(comment.ObjectId);

    /// <summary>
    /// A comment without a RootCommentId yields null without searching. Find(Guid) likewise yields
    /// null when nothing matches.
    /// </summary>
    public PluginComment Find(PluginComment comment) =>
        !comment.RootCommentId.HasValue ? null : Find(comment.RootCommentId.Value);
}

public class CommentChangedEventArgs : EventArgs
{
    public CommentChangedEventArgs(ChangeType changeType, PluginComment comment, AlmetiaComment? reply = null)
    {
        ChangeType = changeType;
        Comment = comment;
        Reply = reply;
    }

    public ChangeType ChangeType { get; }
    public PluginComment Comment { get; }
    public AlmetiaComment? Reply { get; }
}
