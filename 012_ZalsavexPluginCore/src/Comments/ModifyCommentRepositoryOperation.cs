using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the modify comment operation.
/// </summary>
public class ModifyCommentRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    
    /// <summary>
    /// Creates a new modify comment operation on the provided repository.
    /// </summary>
    public ModifyCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }

    /// <summary>
    /// Executes the modify comment operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Replaces the stored thread whose RootCommentId matches; throws if none matches.
        repository.Modify(rootComment);
        return Task.CompletedTask;
    }
}
