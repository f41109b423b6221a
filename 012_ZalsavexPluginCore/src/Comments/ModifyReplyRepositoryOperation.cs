using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Concrete implementation for the modify reply operation. 
/// </summary>
public class ModifyReplyRepositoryOperation : CommentOperationBase
{
    private readonly ICommentsRepository repository;
    private readonly PluginComment rootComment;
    private readonly DomainComment reply;
    
    /// <summary>
    /// Creates a new modify reply operation on the provided repository.
    /// </summary>
    public ModifyReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ICommentOperation revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
        this.reply = reply;
    }

    /// <summary>
    /// Executes the modify reply operation.
    /// </summary>
    public override Task Execute(CancellationToken cancellationToken)
    {
        // Runs synchronously and ignores the token.
        repository.ModifyReply(rootComment, reply);
        return Task.CompletedTask;
    }
}
