using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Common base for comment operations that are sent to the backend.
/// </summary>
public abstract class BackendCommentOperationBase : CommentOperationBase
{
    /// <summary>
    /// Gets the comment associated with the operation.
    /// </summary>
    public PluginComment Comment { get; }

    /// <summary>
    /// Protected constructor for derived classes.
    /// </summary>
    protected BackendCommentOperationBase(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation) 
        : base(revertOperation)
    {
        // Constructor arguments are stored without null checks.
        this.repository = repository;
        Comment = rootComment;
        this.transport = transport;
        this.project = project;
        this.assetId = assetId;
        this.boardId = boardId;
    }
    
    /// <summary>
    /// Comments repository to modify.
    /// </summary>
    protected readonly ICommentsRepository repository;

    /// <summary>
    /// The transport to use for backend operations.
    /// </summary>
    protected readonly ITransport transport;

    /// <summary>
    /// The project associated with the comment.
    /// </summary>
    protected readonly DomainProject project;

    /// <summary>
    /// The asset ID associated with the comment.
    /// </summary>
    protected readonly Guid assetId;

    /// <summary>
    /// The board ID associated with the comment.
    /// </summary>
    protected readonly Guid? boardId;
}

/// <summary>
/// Concrete implementation for creating a comment.
/// </summary>
public class CreateCommentBackendOperation : BackendCommentOperationBase
{
    /// <summary>
    /// Creates a new create comment operation.
    /// </summary>
    public CreateCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation revertOperation) 
    : base(repository, rootComment, transport, project, assetId, boardId, revertOperation) {}

    /// <summary>
    /// Begins the create comment operation by adding the comment to the repository.
    /// </summary>
    public override void Begin()
    {
        // Begin changes local state first, so the comment appears before the backend call; Execute
        // then syncs it.
        repository.Add(Comment);    
    }

    /// <summary>
    /// Executes the create comment operation using the provided <see cref="ITransport"/>.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Only the root comment is sent, not its replies.
        await transport.CreateComment(Comment.RootComment, project, assetId, boardId, cancellationToken);
    }
}
