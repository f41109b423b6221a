using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Common base class for all comment command operations (repository and backend).
/// </summary>
public abstract class CommentOperationBase : ICommentOperation
{
    /// <summary>
    /// Executes the comment operation.
    /// </summary>
    public abstract Task Execute(CancellationToken cancellationToken);

    /// <summary>
    /// Gets the operation to be executed if the operation is reversed.
    /// </summary>
    public ICommentOperation RevertOperation { get; private set; }

    /// <summary>
    /// Constructor for derived classes.
    /// </summary>
    protected CommentOperationBase(ICommentOperation revertOperation)
    {
        // May be null, meaning the operation has no undo.
        RevertOperation = revertOperation;
    }
    
    /// <summary>
    /// Begins the execution of the comment operation.
    /// </summary>
    public virtual void Begin() { }
}
