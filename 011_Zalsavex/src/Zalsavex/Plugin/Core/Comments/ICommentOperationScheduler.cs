/*
 * Declares the entry points for scheduling comment changes in two families. The first family works
 * from plugin and domain comments and their sources. The second family, the *OnBackend methods,
 * also takes the project and the asset id, and some of its methods take an optional board id.
 * Every method returns void, so neither results nor failures reach the caller through these
 * signatures.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

public interface ICommentOperationScheduler
{
    void CreateComment(DomainComment rootComment, List<DomainComment> replies, CommentSources sources);

    /// <summary>
    /// Takes the same root, replies and sources triple as CreateComment, but for many comments in
    /// one call.
    /// </summary>
    void CreateCommentsBatch(IEnumerable<(DomainComment rootComment, List<DomainComment> replies, CommentSources sources)> comments);

    void ModifyComment(PluginComment existingPluginComment, DomainComment rootComment,
        List<DomainComment> replies, CommentSources sources);

    void DeleteComment(PluginComment existingPluginComment);

    void CreateReply(PluginComment existingPluginComment, DomainComment reply);

    void ModifyReply(PluginComment existingPluginComment, DomainComment reply);

    void DeleteReply(PluginComment existingPluginComment, DomainComment reply);

    void CreateCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, Guid? boardId = null);

    void ModifyCommentOnBackend(PluginComment pluginComment, PluginComment prevPluginComment,
        DomainProject project, Guid assetId, Guid? boardId = null);

    /// <summary>
    /// The backend delete calls take no board id, unlike the backend create and modify calls.
    /// </summary>
    void DeleteCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId);

    void CreateReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId);

    void ModifyReplyOnBackend(PluginComment pluginComment, DomainComment reply,
        DomainProject project, Guid assetId, Guid? boardId = null);

    void DeleteReplyOnBackend(PluginComment pluginComment, DomainComment reply,
        DomainProject project, Guid assetId);
}
