using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the delete comment operation.
/// </summary>
public class DeleteCommentBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Creates a new delete comment operation. Does not pass a board ID because comment deletions don't affect the parent instance.
    /// </summary>
    public DeleteCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, ICommentOperation revertOperation)
    : base(repository, rootComment, transport, project, assetId, null, revertOperation) {}

    /// <summary>
    /// Begins the execution of the delete comment operation.
    /// </summary>
    public override void Begin()
    {
        // The local delete runs first, so the thread disappears before the backend confirms it.
        repository.Delete(Comment);
    }

    /// <summary>
    /// Executes the delete comment operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Only the root comment is sent for deletion; replies are not sent one by one here.
        await transport.DeleteComment(Comment.RootComment, project, assetId, cancellationToken);
    }
}
