using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Represents a comment in a Zalsavex thread, containing either a root comment with location or a reply to other replies.
/// </summary>
public class PluginComment
{
    protected readonly ObservableCollection<DomainComment> replies;
    /// <summary>
    /// Unique identifier for this comment thread.
    /// </summary>
    public Guid? RootCommentId => RootComment?.ObjectId;

    /// <summary>
    /// Root comment that contains the TargetPoint and is the entry point of this comment thread.
    /// </summary>
    public DomainComment RootComment { get; set; }

    /// <summary>
    /// Collection of reply comments associated with this comment thread.
    /// </summary>
    public IEnumerable<DomainComment> Replies => replies;

    /// <summary>
    /// Flattened collection of all comments within the thread (Root and Replies).
    /// </summary>
    public IEnumerable<DomainComment> FlatComments
    {
        get
        {
            // The root is left out of the flattened list when its content is null or empty, so a
            // thread can serialize with replies only.
            if (RootComment != null
                && !string.IsNullOrEmpty(RootComment.Content))
            {
                yield return RootComment;
            }

            foreach (var reply in replies)
            {
                yield return reply;
            }
        }
    }

    /// <summary>
    /// Indicates the source of the comment (local or remote).
    /// </summary>
    public CommentSources Sources { get; set; }

    /// <summary>
    /// Occurs when the Replies collection changes.
    /// </summary>
    public event System.Collections.Specialized.NotifyCollectionChangedEventHandler RepliesChanged
    {
        // Handlers attach directly to the backing collection, so they fire for every Add, Replace
        // and Remove made through this class.
        add => replies.CollectionChanged += value;
        remove => replies.CollectionChanged -= value;
    }

    public PluginComment(
        DomainComment rootComment = null,
        IEnumerable<DomainComment> replies = null)
    {
        RootComment = rootComment;
        // The passed sequence is copied, so later changes to the caller's collection do not reach
        // this thread.
        this.replies = replies != null ? new ObservableCollection<DomainComment>(replies) : [];
    }

    public PluginComment(IEnumerable<DomainComment> comments)
    {
        DomainComment rootComment = null;
        var replyComments = new ObservableCollection<DomainComment>();

        // A comment with both TargetPoint and TargetObjectId becomes the root and is also added as
        // a reply.
        foreach (var comment in comments)
        {
            if (comment.TargetPoint.HasValue)
            {
                if (rootComment != null)
                {
                    // A second comment carrying a TargetPoint is rejected rather than silently
                    // replacing the first root.
                    throw new ArgumentException("List of comments should contain only 1 root comment (with TargetPoint).", nameof(comments));
                }
                rootComment = comment;
            }

            // Comments with neither TargetPoint nor TargetObjectId are dropped without error.
            if (comment.TargetObjectId.HasValue)
            {
                replyComments.Add(comment);
            }
        }

        // An empty sequence ends here, so this constructor never yields a thread without a root.
        if (rootComment == null)
        {
            throw new ArgumentException("List of comments should contain only 1 root comment (with TargetPoint).", nameof(comments));
        }

        RootComment = rootComment;
        replies = replyComments;
    }

    /// <summary>
    /// Checks if the current comment data differs from the provided comment.
    /// </summary>
    /// <param name="comment">The comment to compare with the local thread.</param>
    /// <returns>
    /// True if the provided comment is different from the local data (requires update).
    /// </returns>
    /// <exception cref="InvalidOperationException">Thrown when the comment IDs don't match or have invalid types.</exception>
    public bool RequireUpdate(DomainComment comment)
    {
        comment.ThrowIfNull();

        // Also throws when RootComment is null, since a null id never equals a comment's Guid
        // ObjectId.
        if (RootComment?.ObjectId != comment.ObjectId)
        {
            throw new InvalidOperationException($"The comments RootComment Id does not match.");
        }

        var targetPoint = RootComment.TargetPoint;
        var commentTargetPoint = comment.TargetPoint;

        if (targetPoint.HasValue && commentTargetPoint.HasValue)
        {
            // Content is compared ordinally, so a change in letter case alone counts as an update;
            // the point uses the tolerant IsEqualTo.
            return !string.Equals(RootComment.Content, comment.Content, StringComparison.Ordinal)
                || !targetPoint.Value.IsEqualTo(commentTargetPoint.Value)
                || RootComment.Status != comment.Status;
        }

        // Reached when either side lacks a TargetPoint, meaning one of them is not a root comment.
        throw new InvalidOperationException($"The comments have invalid target types (root must have TargetPoint).");
    }

    /// <summary>
    /// Adds a reply comment to the thread.
    /// </summary>
    /// <param name="replyComment">The reply comment to add.</param>
    public void AddReply(DomainComment replyComment)
    {
        replyComment.ThrowIfNull();

        // Reply ids must be unique within the thread; TryGetReply and the update and remove paths
        // rely on finding at most one match.
        if (TryGetReply(replyComment.ObjectId, out _))
        {
            throw new InvalidOperationException("The reply comment already exists in the Replies collection.");
        }

        replies.Add(replyComment);
    }

    /// <summary>
    /// Updates an existing reply comment in the thread.
    /// </summary>
    /// <param name="remoteReplyComment">The updated reply comment.</param>
    public void UpdateReply(DomainComment remoteReplyComment)
    {
        remoteReplyComment.ThrowIfNull();

        if (TryGetReply(remoteReplyComment.ObjectId, out var reply) &&
            reply != null)
        {
            // Replacing by index keeps the reply's position and raises a Replace notification for
            // RepliesChanged subscribers instead of Remove plus Add.
            replies[replies.IndexOf(reply)] = remoteReplyComment;
        }
    }

    /// <summary>
    /// Removes a reply comment from the thread.
    /// </summary>
    /// <param name="replyComment">The reply comment to remove.</param>
    public void RemoveReply(DomainComment replyComment)
    {
        replyComment.ThrowIfNull();

        // An unknown id is ignored, so removing a reply twice is harmless.
        if (TryGetReply(replyComment.ObjectId, out var reply) &&
            reply != null)
        {
            replies.Remove(reply);
        }
    }

    /// <summary>
    /// Serializes the thread to JSON format.
    /// </summary>
    /// <returns>JSON string representation of the thread.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the root comment is null.</exception>
    public string ToJson()
    {
        // Unlike FlatComments, serialization demands a root even when replies exist.
        if (RootComment == null)
        {
            throw new InvalidOperationException("The parent comment is null for the comments thread.");
        }

        var comments = FlatComments
            .Select(CommentConverter.ToAlmetia)
            .Where(c => c is not null)
            .Select(c => AlmetiaObjectConverter.Convert(c))
            .ToList();

        return AlmetiaJsonSerializer.Serialize(comments);
    }

    /// <summary>
    /// Attempts to find a reply comment by its ID.
    /// </summary>
    /// <param name="replyId">The ID of the reply to find.</param>
    /// <param name="reply">The found reply comment, if any.</param>
    /// <returns>True if the reply was found, false otherwise.</returns>
    private bool TryGetReply(Guid replyId, out DomainComment reply)
    {
        reply = replies.FirstOrDefault(r => r.ObjectId == replyId);
        return reply != null;
    }
}
