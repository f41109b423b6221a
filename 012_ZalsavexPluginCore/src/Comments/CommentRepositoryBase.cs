using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Defines a common base for comment repositories that manage comment data in different contexts, such as disk storage
/// and memory storage.
/// </summary>
public abstract class CommentRepositoryBase<TKey> : ICommentsRepository
{
    /// <summary>
    /// When implemented, returns the plugin comment with the specified key.
    /// </summary>
    public abstract PluginComment PluginFind(TKey key);

    /// <summary>
    /// Gets all comments in the collection.
    /// </summary>
    public IEnumerable<DomainComment> Comments
    {
        get
        {
            // Flattens each root comment with its replies into one sequence; it is lazy, so it
            // reflects the list at the moment it is enumerated.
            return pluginComments.SelectMany(p => p.FlatComments);
        }
    }

    /// <summary>
    /// Gets the list of comments that have been deleted using repository calls.
    /// </summary>
    public List<PluginComment> DeletedComments
    {
        // Returns the live list, so callers see later deletions and can change it directly.
        get => deletedComments;
    }
    
    /// <summary>
    /// Gets a dictionary of comment sources, indexed by the root comment's object ID.
    /// </summary>
    public Dictionary<Guid, CommentSources> CommentSources
    {
        get
        {
            // Roots without an ID or with empty sources are left out; two roots sharing one root
            // ID make ToDictionary throw.
            return pluginComments.Where(p => p.RootCommentId != null && p.Sources != null && !p.Sources.IsEmpty).ToDictionary(p => p.RootCommentId.Value, p => p.Sources);
        }
    }

    /// <summary>
    /// Occurs when a comment is changed in the collection.
    /// </summary>
    public event EventHandler<CommentChangedEventArgs> CommentChanged;
    
    /// <summary>
    /// Occurs when all comments are cleared from the collection.
    /// </summary>
    public event EventHandler CommentsCleared;

    /// <summary>
    /// The comments held by the repository.
    /// </summary>
    protected readonly List<PluginComment> pluginComments = new List<PluginComment>();
    
    /// <summary>
    /// The list of comments that have been deleted using repository calls.
    /// </summary>
    protected readonly List<PluginComment> deletedComments = new List<PluginComment>();

    /// <summary>
    /// Clears all comments from the collection.
    /// </summary>
    public void Clear()
    {
        // Both lists are emptied before the event, so handlers see an empty repository.
        pluginComments.Clear();
        deletedComments.Clear();
        CommentsCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds a comment to the collection.
    /// </summary>
    public void Add(PluginComment comment)
    {
        pluginComments.Add(comment);
        // Duplicates are not checked, so adding the same root twice keeps two entries and raises
        // two Create events.
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment));
    }
    
    /// <summary>
    /// Adds a reply to the specified comment.
    /// </summary>
    public void AddReply(PluginComment comment, DomainComment reply)
    {
        comment.AddReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment, reply));
    }

    /// <summary>
    /// Adds a reply to the specified comment if it does not already exist, and raises the change event in either case.
    /// </summary>
    public void AddReplyIfNotExists(PluginComment comment, DomainComment reply)
    {
        // Replies are matched by ObjectId, not by reference, so a re-sent reply with the same ID
        // is not added twice.
        if (!comment.Replies.Any(r => r.ObjectId == reply.ObjectId))
            comment.AddReply(reply);
        
        // The Create event fires even when the reply already existed, so listeners refresh either
        // way.
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Create, comment, reply));
    }
    
    /// <summary>
    /// Deletes the specified comment from the collection.
    /// </summary>
    public void Delete(PluginComment comment)
    {
        // Only a comment actually removed is recorded as deleted and announced; deleting an
        // unknown comment is a silent no-op.
        if (pluginComments.Remove(comment))
        {
            deletedComments.Add(comment);
            CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Delete, comment));    
        }
    }
    
    /// <summary>
    /// Deletes the specified reply from the specified comment.
    /// </summary>
    public void DeleteReply(PluginComment comment, DomainComment reply)
    {
        comment.RemoveReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Delete, comment, reply));
    }

    /// <summary>
    /// Modifies the specified comment in the collection.
    /// </summary>
    public void Modify(PluginComment comment)
    {
        // Roots are matched by RootCommentId. With no match FindIndex returns -1 and the indexer
        // throws ArgumentOutOfRangeException.
        var index = pluginComments.FindIndex(c => c.RootCommentId == comment.RootCommentId);
        pluginComments[index] = comment;
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Modify, comment));
    }

    /// <summary>
    /// Modifies the specified reply in the specified comment.
    /// </summary>
    public void ModifyReply(PluginComment comment, DomainComment reply)
    {
        comment.UpdateReply(reply);
        CommentChanged?.Invoke(this, new CommentChangedEventArgs(DomainChangeType.Modify, comment, reply));
    }

    /// <summary>
    /// Returns the <see cref="PluginComment"/> with the specified root comment ID, or <c>null</c> if no matching comment is found.
    /// </summary>
    public PluginComment Find(Guid rootCommentObjectId)
    {
        // A null RootCommentId never equals a Guid, so comments without a root ID are never found
        // here.
        return pluginComments.Find(c => c.RootCommentId == rootCommentObjectId);
    }

    /// <summary>
    /// Returns the <see cref="PluginComment"/> whose root comment has the object ID of the specified comment, or <c>null</c> if no matching comment is found.
    /// </summary>
    public PluginComment Find(DomainComment comment)
    {
        // Looks up the reply's own ObjectId as a root ID, so this finds only root comments, not
        // the thread a reply belongs to.
        return Find(comment.ObjectId);
    }

    /// <summary>
    /// Returns the <see cref="PluginComment"/> that the specified comment belongs to, or <c>null</c> if no matching comment is found.
    /// </summary>
    public PluginComment Find(PluginComment comment)
    {
        // A comment without a root ID has no thread to match and yields null.
        return !comment.RootCommentId.HasValue ? null : Find(comment.RootCommentId.Value);
    }

    /// <summary>
    /// Indicates whether the collection contains any comments.
    /// </summary>
    public bool Any()
    {
        return pluginComments.Count > 0;
    }
}
