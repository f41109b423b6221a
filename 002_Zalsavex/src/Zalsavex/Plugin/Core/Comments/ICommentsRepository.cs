/*
 * Contract for a store of plugin comments and their replies: add, modify and delete for each,
 * three Find overloads keyed by object Guid, AlmetiaComment or PluginComment, and events raised on
 * a change or a full clear.
 */
using Almetia.Core.Model;
using System;

namespace Zalsavex.Plugin.Core.Comments
{
    public interface ICommentsRepository
    {
        event EventHandler<CommentChangedEventArgs> CommentChanged;
        event EventHandler CommentsCleared;

        void Clear();

        void Add(PluginComment comment);

        void Modify(PluginComment comment);

        void Delete(PluginComment comment);

        void AddReply(PluginComment comment, AlmetiaComment reply);

        void ModifyReply(PluginComment comment, AlmetiaComment reply);

        void DeleteReply(PluginComment comment, AlmetiaComment reply);

        void AddReplyIfNotExists(PluginComment comment, AlmetiaComment reply);

        PluginComment Find(Guid almetiaObjectId);

        PluginComment Find(AlmetiaComment comment);

        PluginComment Find(PluginComment comment);
    }
}
