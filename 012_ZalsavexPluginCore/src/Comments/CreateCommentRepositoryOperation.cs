using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the create comment operation.
/// </summary>
public class CreateCommentRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    
    /// <summary>
    /// Creates a new create comment operation on the provided repository.
    /// </summary>
    public CreateCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }
  
    /// <summary>
    /// Executes the create comment operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Runs synchronously and ignores the token; it raises the repository's Create event.
        repository.Add(rootComment);
        return Task.CompletedTask;
    }
}
