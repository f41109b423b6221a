using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the delete comment operation.
/// </summary>
public class DeleteCommentRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    
    /// <summary>
    /// Creates a new delete comment operation on the provided repository.
    /// </summary>
    public DeleteCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }

    /// <summary>
    /// Executes the delete comment operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Also records the comment in DeletedComments if it was present.
        repository.Delete(rootComment);
        return Task.CompletedTask;
    }
}
