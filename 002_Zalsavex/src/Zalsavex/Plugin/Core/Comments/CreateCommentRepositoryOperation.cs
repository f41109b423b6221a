/*
 * Adds a root comment to the repository only when Execute runs, since Begin keeps the base no-op.
 * No backend call is made, and the task completes synchronously.
 */
namespace Zalsavex.Plugin.Core.Comments;

public class CreateCommentRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;

    public CreateCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment,
        ICommentOperation? revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
        repository.Add(rootComment);
        return Task.CompletedTask;
    }
}
