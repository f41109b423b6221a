/*
 * Three comment operations that each forward one call to an ICommentsRepository: deleting a reply,
 * modifying a root comment, or modifying a reply under a root comment. Each keeps the repository
 * and the target objects from its constructor and makes the repository call synchronously inside
 * Execute. It then returns an already completed task, so an exception from the repository is
 * thrown directly from Execute rather than through the task. The cancellation token is not
 * consulted.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
  public class DeleteReplyRepositoryOperation : CommentOperationBase
  {
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly Almetia.Core.Model.AlmetiaComment reply;

    public DeleteReplyRepositoryOperation(
      ICommentsRepository repository, PluginComment rootComment, Almetia.Core.Model.AlmetiaComment reply) : base(null)
    {
      this.repository = repository;
      this.rootComment = rootComment;
      this.reply = reply;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
      repository.DeleteReply(rootComment, reply);
      return Task.CompletedTask;
    }
  }

  public class ModifyCommentRepositoryOperation : CommentOperationBase
  {
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;

    public ModifyCommentRepositoryOperation(
      ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation) : base(revertOperation)
    {
      this.repository = repository;
      this.rootComment = rootComment;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
      // Only the root comment reference is passed, so the repository sees whatever state that
      // object holds at the moment Execute runs.
      repository.Modify(rootComment);
      return Task.CompletedTask;
    }
  }

  public class ModifyReplyRepositoryOperation : CommentOperationBase
  {
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly Almetia.Core.Model.AlmetiaComment reply;

    public ModifyReplyRepositoryOperation(
      ICommentsRepository repository, PluginComment rootComment, Almetia.Core.Model.AlmetiaComment reply, ICommentOperation revertOperation) : base(
      revertOperation)
    {
      this.repository = repository;
      this.rootComment = rootComment;
      this.reply = reply;
    }

    public override Task Execute(CancellationToken cancellationToken)
    {
      repository.ModifyReply(rootComment, reply);
      return Task.CompletedTask;
    }
  }
}
