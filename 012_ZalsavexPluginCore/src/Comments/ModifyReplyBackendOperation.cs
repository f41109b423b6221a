using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the modify reply operation. 
/// </summary>
public class ModifyReplyBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Gets the reply associated with the operation.
    /// </summary>
    public DomainComment Reply { get; }

    /// <summary>
    /// Creates a new modify reply operation.
    /// </summary>
    public ModifyReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
        Reply = reply;
    }

    /// <summary>
    /// Begins the execution of the modify reply operation.
    /// </summary>
    public override void Begin()
    {
        // The local update runs first; the backend call follows in Execute.
        repository.ModifyReply(Comment, Reply);
    }

    /// <summary>
    /// Executes the modify reply operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Replies use the same update call as root comments.
        await transport.UpdateComment(Reply, project, assetId, boardId, cancellationToken);
    }
}
