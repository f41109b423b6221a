/*
 * Deletes a root comment or a reply in two steps. Begin removes the item from the local repository
 * right away, and Execute asks the transport to delete it on the backend for the given project and
 * asset. Both classes pass null for the board id, so deletes never send one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class DeleteCommentBackendOperation : BackendCommentOperationBase
{
    public DeleteCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, null, revertOperation)
    {
    }

    public override void Begin()
    {
        // Removes the PluginComment wrapper locally, while Execute sends its inner RootComment.
        repository.Delete(Comment);
    }

    public override async Task Execute(CancellationToken cancellationToken)
    {
        // The backend is given the inner DomainComment, not the wrapper.
        await transport.DeleteComment(Comment.RootComment, project, assetId, cancellationToken);
    }
}

public class DeleteReplyBackendOperation : BackendCommentOperationBase
{
    public DomainComment Reply { get; }

    public DeleteReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, null, revertOperation)
    {
        Reply = reply;
    }

    public override void Begin()
    {
        // The local removal needs the parent comment as well as the reply.
        repository.DeleteReply(Comment, Reply);
    }

    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Replies are deleted on the backend through the same transport call as root comments,
        // given the reply itself.
        await transport.DeleteComment(Reply, project, assetId, cancellationToken);
    }
}
