using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Command representing a create reply operation.
/// </summary>
public class CreateReplyRepositoryOperation : CommentOperationBase
{
    /// <summary>
    /// Creates a new create reply operation on the provided repository.
    /// </summary>
    public CreateReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ICommentOperation revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
        this.reply = reply;
    }

    /// <summary>
    /// Executes the create reply operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Unlike the backend operation, this adds the reply even if one with the same ObjectId
        // exists.
        repository.AddReply(rootComment, reply);
        return Task.CompletedTask;
    }
    
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly DomainComment reply;
}
