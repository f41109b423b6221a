/*
 * Base for queued comment operations. It stores the optional undo operation, gives Begin an empty
 * default and leaves Execute to subclasses.
 */
namespace Zalsavex.Plugin.Core.Comments;

public abstract class CommentOperationBase : ICommentOperation
{
    public ICommentOperation? RevertOperation { get; private set; }

    protected CommentOperationBase(ICommentOperation? revertOperation) => RevertOperation = revertOperation;

    public virtual void Begin()
    {
    }

    public abstract Task Execute(CancellationToken cancellationToken);
}
