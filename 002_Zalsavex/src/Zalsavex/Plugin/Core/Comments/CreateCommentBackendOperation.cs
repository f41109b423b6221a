/*
 * Creates a root comment. Begin adds it to the repository as soon as it is scheduled, and Execute
 * later sends its root comment to the backend through the transport.
 */
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class CreateCommentBackendOperation : BackendCommentOperationBase
{
    public CreateCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport,
        long projectId, Guid assetId, ICommentOperation revertOperation) : base(repository, rootComment, transport,
        projectId, assetId, revertOperation)
    {
    }

    public override void Begin() => repository.Add(Comment);

    public override async Task Execute(CancellationToken cancellationToken) =>
        await transport.CreateComment(Comment.RootComment, projectId, assetId, cancellationToken);
}
