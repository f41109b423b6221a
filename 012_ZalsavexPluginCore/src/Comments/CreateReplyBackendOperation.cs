using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Command representing a create reply operation.
/// </summary>
public class CreateReplyBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Gets the reply associated with the operation.
    /// </summary>
    public DomainComment Reply { get; }

    /// <summary>
    /// Creates a new create reply operation.
    /// </summary>
    public CreateReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation)
        : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
        Reply = reply;
    }

    /// <summary>
    /// Begins the execution of the create reply operation.
    /// </summary>
    public override void Begin()
    {
        // The if-not-exists form keeps a repeated Begin, or a reply already present locally, from
        // adding a duplicate.
        repository.AddReplyIfNotExists(Comment, Reply);
    }

    /// <summary>
    /// Executes the create reply operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Replies use the same create call as root comments.
        await transport.CreateComment(Reply, project, assetId, boardId, cancellationToken);
    }
}
