/*
 * Deletes a root comment. Begin removes it from the repository at scheduling time and moves it to
 * the deleted list. Execute then asks the backend to delete its root comment.
 */
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class DeleteCommentBackendOperation : BackendCommentOperationBase
{
    public DeleteCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport,
        long projectId, Guid assetId, ICommentOperation revertOperation) : base(repository, rootComment, transport,
        projectId, assetId, revertOperation)
    {
    }

    public override void Begin() => repository.Delete(Comment);

    public override async Task Execute(CancellationToken cancellationToken) =>
        await transport.DeleteComment(Comment.RootComment, projectId, assetId, cancellationToken);
}
