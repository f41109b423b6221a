/*
 * Removes a root comment from the repository and moves it to the deleted list, but only when
 * Execute runs. Begin is the base no-op, and no backend call is made.
 */
namespace Zalsavex.Plugin.Core.Comments;

public class DeleteCommentRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;

    public DeleteCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment,
        ICommentOperation? revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
        repository.Delete(rootComment);
        return Task.CompletedTask;
    }
}
