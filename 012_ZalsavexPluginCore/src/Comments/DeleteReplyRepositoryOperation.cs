using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the delete reply operation.
/// </summary>
public class DeleteReplyRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly DomainComment reply;
    
    /// <summary>
    /// Creates a new delete reply operation on the provided repository, without a revert operation.
    /// </summary>
    public DeleteReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply) : base(null)
    {
        this.repository = repository;
        this.rootComment = rootComment;
        this.reply = reply;
    }

    /// <summary>
    /// Executes the delete reply operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Runs synchronously and ignores the token.
        repository.DeleteReply(rootComment, reply);
        return Task.CompletedTask;
    }
}
