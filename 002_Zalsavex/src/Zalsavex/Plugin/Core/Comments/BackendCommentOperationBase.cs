/*
 * Shared base for comment operations that reach the backend. It holds the repository, the
 * transport, the project and asset identifiers, and the root comment that each subclass changes
 * locally and sends.
 */
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public abstract class BackendCommentOperationBase : CommentOperationBase
{
    protected readonly ICommentsRepository repository;
    protected readonly ITransport transport;
    protected readonly long projectId;
    protected readonly Guid assetId;

    protected BackendCommentOperationBase(ICommentsRepository repository, PluginComment rootComment,
        ITransport transport, long projectId, Guid assetId, ICommentOperation? revertOperation) : base(revertOperation)
    {
        this.repository = repository;
        Comment = rootComment;
        this.transport = transport;
        this.projectId = projectId;
        this.assetId = assetId;
    }

    public PluginComment Comment { get; }
}
