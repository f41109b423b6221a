/*
 * Declares a store of plugin comments and their replies, with events for single changes and for a
 * full clear, and lookups by root object id, domain comment or plugin comment.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

public interface ICommentsRepository
{
    event EventHandler<CommentChangedEventArgs> CommentChanged;

    event EventHandler CommentsCleared;

    void Clear();

    void Add(PluginComment comment);

    void Modify(PluginComment comment);

    void Delete(PluginComment comment);

    void AddReply(PluginComment comment, DomainComment reply);

    void ModifyReply(PluginComment comment, DomainComment reply);

    void DeleteReply(PluginComment comment, DomainComment reply);

    void AddReplyIfNotExists(PluginComment comment, DomainComment reply);

    /// <summary>
    /// Each Find overload returns a nullable comment, so callers must handle the case where nothing
    /// matches.
    /// </summary>
    PluginComment? Find(Guid rootCommentObjectId);
    
    PluginComment? Find(DomainComment comment);
    
    PluginComment? Find(PluginComment comment);

    bool Any();
}
