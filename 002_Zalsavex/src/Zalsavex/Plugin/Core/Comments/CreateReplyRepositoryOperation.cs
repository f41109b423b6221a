/*
 * Attaches a reply to a root comment in the repository when Execute runs, raising its Create
 * event. Begin does nothing, nothing reaches the backend, and the returned task is already
 * complete.
 */
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Comments;

public class CreateReplyRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly AlmetiaComment reply;

    public CreateReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, AlmetiaComment reply,
        ICommentOperation? revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
        this.reply = reply;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
        repository.AddReply(rootComment, reply);
        return Task.CompletedTask;
    }
}
