/*
 * Wraps one comment thread as a root DomainComment plus an observable list of replies. A thread
 * can be built directly from a root and replies, or by splitting a flat list: the single comment
 * carrying a TargetPoint becomes the root, and those carrying a TargetObjectId become replies.
 * Replies are added, replaced and removed by matching ObjectId, and each change raises
 * RepliesChanged for subscribers. RequireUpdate compares the root with an incoming version of it.
 * ToJson serializes FlatComments through the transport converters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Model containing some comment data, and helper methods to avoid duplication of model and comment target handling code.
/// </summary>
public class PluginComment
{
    /// <summary>
    /// RepliesChanged subscribes straight to this collection's CollectionChanged, so every Add,
    /// Remove or indexed replace on it reaches subscribers.
    /// </summary>
    protected readonly ObservableCollection<DomainComment> replies;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginComment"/> class.
    /// </summary>
    /// <remarks>Replies param writes to ObservableCollection directly (without event raise).</remarks>
    public PluginComment(DomainComment? rootComment = null, IEnumerable<DomainComment>? replies = null)
    {
        this.RootComment = rootComment;
        // The replies are copied into a new collection. No events are raised for them, and later
        // changes to the caller's sequence are not seen.
        this.replies = replies != null ? new ObservableCollection<DomainComment>(replies) : [];
    }

    /// <summary>
    /// Initializes a plugin wrapper comment from multiple persistence comments, corresponding to the same plugin comment.
    /// </summary>
    /// <remarks><paramref name="comments"/> is assumed to be materialized (evaluated once).</remarks>
    public PluginComment(IEnumerable<DomainComment> comments)
    {
        DomainComment? rootComment = null;
        var metadata = new ObservableCollection<DomainComment>();
        foreach (var comment in comments)
        {
            // The two checks are independent. A comment with both TargetPoint and TargetObjectId
            // becomes the root and is also added to the replies, while a comment with neither is
            // dropped.
            if (comment.TargetPoint.HasValue)
            {
                if (rootComment != null)
                {
                    // A second comment with a TargetPoint is rejected, so the root is always
                    // unique.
                    throw new ArgumentException($"List of comments should contain only 1 root comment (with {nameof(DomainComment.TargetPoint)}).", nameof(comments));
                }

                rootComment = comment;
            }

            if (comment.TargetObjectId.HasValue)
            {
                metadata.Add(comment);
            }
        }

        if (rootComment == null)
        {
            // The same message covers the case of no root at all, so the list must hold exactly
            // one comment with a TargetPoint.
            throw new ArgumentException($"List of comments should contain only 1 root comment (with {nameof(DomainComment.TargetPoint)}).", nameof(comments));
        }

        this.RootComment = rootComment;
        this.replies = metadata;
    }

    /// <summary>
    /// Gets the id of this wrapper's root comment.
    /// </summary>
    public Guid? RootCommentId => this.RootComment?.ObjectId;

    /// <summary>
    /// Gets or sets the root comment.
    /// </summary>
    public DomainComment? RootComment { get; set; }

    /// <summary>
    /// Gets this wrapper's reply comments.
    /// </summary>
    public IEnumerable<DomainComment> Replies => this.replies;

    /// <summary>
    /// Gets a flat enumeration of comments in thread (including the root).
    /// </summary>
    public IEnumerable<DomainComment> FlatComments
    {
        get
        {
            // The root is skipped when its content is null or empty, but replies are always
            // yielded. A thread with an empty root therefore serializes only its replies.
            if (this.RootComment is not null && !string.IsNullOrEmpty(this.RootComment.Content))
            {
                yield return this.RootComment;
            }

            foreach (var reply in this.replies)
            {
                yield return reply;
            }
        }
    }

    public CommentSources Sources { get; set; }

    public bool RequireUpdate(DomainComment comment)
    {
        comment.ThrowIfNull(nameof(comment));

        // This also throws when RootComment is null, because null never matches the comment's
        // ObjectId.
        if (this.RootComment?.ObjectId != comment.ObjectId)
        {
            throw new InvalidOperationException("The comments RootComment Id does not match.");
        }

        var tp = this.RootComment.TargetPoint;
        var targetPoint = comment.TargetPoint;
        // Returns true when the content differs (compared ordinally), the target points differ or
        // the status differs. Both comments must carry a TargetPoint, or the method falls through
        // to the throw below.
        if (tp.HasValue && targetPoint.HasValue)
        {
            return !(string.Equals(this.RootComment.Content, comment.Content, StringComparison.Ordinal)
                     && tp.Value.IsEqualTo(targetPoint.Value)
                     && RootComment.Status == comment.Status);
        }

        throw new InvalidOperationException("The comments have invalid target types (root must have TargetPoint).");
    }

    public void AddReply(DomainComment replyComment)
    {
        replyComment.ThrowIfNull(nameof(replyComment));

        // Replies are unique by ObjectId, so adding a second object with an existing id throws
        // even if its data differs.
        if (this.TryGetReply(replyComment.ObjectId, out _))
        {
            throw new InvalidOperationException("The reply comment already exists in the Replies collection.");
        }

        this.replies.Add(replyComment);
    }

    public void UpdateReply(DomainComment remoteReplyComment)
    {
        remoteReplyComment.ThrowIfNull(nameof(remoteReplyComment));

        // An id with no local match is ignored silently. A match is swapped in place by index,
        // which keeps the reply's position and raises a replace notification.
        if (this.TryGetReply(remoteReplyComment.ObjectId, out var localReplyComment))
        {
            if (localReplyComment != null)
            {
                this.replies[this.replies.IndexOf(localReplyComment)] = remoteReplyComment;
            }
        }
    }

    public void RemoveReply(DomainComment replyComment)
    {
        replyComment.ThrowIfNull(nameof(replyComment));

        // The local instance is looked up by id, so the argument can be a different object that
        // shares the ObjectId.
        if (this.TryGetReply(replyComment.ObjectId, out var localReplyComment))
        {
            if (localReplyComment != null)
            {
                this.replies.Remove(localReplyComment);
            }
        }
    }

    public string ToJson()
    {
        if (this.RootComment is null)
        {
            throw new InvalidOperationException("The parent comment is null for the comments thread.");
        }

        // The thread is flattened, each comment is converted to its transport form, conversions
        // that return null are dropped, and the rest are turned into IAlmetiaObject values for a
        // single serialized list. This throws when RootComment is null, even though a root with
        // empty content would be left out anyway.
        return AlmetiaJsonSerializer.Serialize(
            this.FlatComments
                .Select(c => Transport.Converters.CommentConverter.ToAlmetia(c))
                .Where(c => c is not null)
                .Select(c => AlmetiaObjectConverter.Convert(c!))
                .ToList<IAlmetiaObject>());
    }

    public event NotifyCollectionChangedEventHandler RepliesChanged
    {
        add => this.replies.CollectionChanged += value;
        remove => this.replies.CollectionChanged -= value;
    }

    private bool TryGetReply(Guid replyId, out DomainComment? reply)
    {
        // Takes the first reply with a matching id. Because AddReply rejects duplicates, at most
        // one match is expected unless duplicates came in through a constructor.
        reply = this.replies.FirstOrDefault(r => r.ObjectId == replyId);
        return reply != null;
    }
}
