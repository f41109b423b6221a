using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Encapsulates a single comment operation (create, modify, delete, or create reply)
/// that can be executed either universally (backend + repository) or locally (repository-only).
/// </summary>
public interface ICommentOperation
{
    /// <summary>
    /// The reverse operation that undoes this operation's repository mutation.
    /// For example, a create operation's revert is a delete operation, and vice versa.
    /// Only populated after <see cref="Begin"/> has been called.
    /// </summary>
    ICommentOperation RevertOperation { get; }

    /// <summary>
    /// Applies the repository mutation synchronously. Must be called before <see cref="Execute"/>.
    /// For example, this adds a placeholder comment to the repository so the UI updates immediately.
    /// </summary>
    void Begin();

    /// <summary>
    /// Executes the backend API call (if applicable) and finalizes the repository state.
    /// Should be called after <see cref="Begin"/>.
    /// </summary>
    Task Execute(CancellationToken cancellationToken);
}
