using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the delete reply operation.
/// </summary>
public class DeleteReplyBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Gets the reply associated with the operation.
    /// </summary>
    public DomainComment Reply { get; }

    /// <summary>
    /// Creates a new delete reply operation. Does not pass a board ID because comment deletions don't affect the parent instance.
    /// </summary>
    public DeleteReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, null, revertOperation)
    {
        Reply = reply;
    }

    /// <summary>
    /// Begins the execution of the delete reply operation.
    /// </summary>
    public override void Begin()
    {
        // The local removal runs before the backend call.
        repository.DeleteReply(Comment, Reply);
    }

    /// <summary>
    /// Executes the delete reply operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Replies use the same delete call as root comments.
        await transport.DeleteComment(Reply, project, assetId, cancellationToken);
    }
}
