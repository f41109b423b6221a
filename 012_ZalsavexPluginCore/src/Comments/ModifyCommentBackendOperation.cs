using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the modify comment operation.
/// </summary>
public class ModifyCommentBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Creates a new modify comment operation.
    /// </summary>
    public ModifyCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
    }

    /// <summary>
    /// Begins the execution of the modify comment operation.
    /// </summary>
    public override void Begin()
    {
        // Modify throws if no stored thread has this comment's RootCommentId.
        repository.Modify(Comment);
    }

    /// <summary>
    /// Executes the modify comment operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Only the root comment is sent for update.
        await transport.UpdateComment(Comment.RootComment, project, assetId, boardId, cancellationToken);
    }
}
