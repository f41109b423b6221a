/*
 * Moves a comment to a new target point. Begin writes the point onto the root comment object and
 * replaces the repository entry, so the local view changes at scheduling time. Execute then sends
 * the updated root comment to the backend.
 */
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class ModifyCommentBackendOperation : BackendCommentOperationBase
{
    private readonly Point newTarget;

    public ModifyCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, Point newTarget,
        ITransport transport, long projectId, Guid assetId, ICommentOperation revertOperation) : base(repository,
        rootComment, transport, projectId, assetId, revertOperation) => this.newTarget = newTarget;

    public override void Begin()
    {
        Comment.RootComment.Target = newTarget;
        repository.Modify(Comment);
    }

    public override async Task Execute(CancellationToken cancellationToken) =>
        await transport.UpdateComment(Comment.RootComment, projectId, assetId, cancellationToken);
}
