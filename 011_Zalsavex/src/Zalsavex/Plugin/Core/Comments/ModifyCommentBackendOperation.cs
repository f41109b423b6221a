/*
 * Updates a root comment or a reply in two steps. Begin writes the change to the local repository,
 * and Execute sends the same comment to the transport's UpdateComment. Unlike the delete
 * operations, these classes pass the caller's optional board id on to the base and send it with
 * the update, so the backend update can name a board when one is given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class ModifyCommentBackendOperation : BackendCommentOperationBase
{
    public ModifyCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
    }

    public override void Begin()
    {
        // Stores the edited wrapper locally before any backend call is made.
        repository.Modify(Comment);
    }

    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Sends the inner RootComment along with the project, asset and the board id, which may be
        // null.
        await transport.UpdateComment(Comment.RootComment, project, assetId, boardId, cancellationToken);
    }
}

public class ModifyReplyBackendOperation : BackendCommentOperationBase
{
    public DomainComment Reply { get; }

    public ModifyReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
        Reply = reply;
    }

    public override void Begin()
    {
        // The local update needs both the parent comment and the edited reply.
        repository.ModifyReply(Comment, Reply);
    }

    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Sends the reply itself, not its root comment, through the same call used for root
        // comments.
        await transport.UpdateComment(Reply, project, assetId, boardId, cancellationToken);
    }
}
