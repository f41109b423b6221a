/*
 * Creates a reply. Begin attaches it to the root comment locally and skips the add if the reply is
 * already there. Execute posts the reply through the same transport CreateComment call used for
 * root comments.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments;

public class CreateReplyBackendOperation : BackendCommentOperationBase
{
    public CreateReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, AlmetiaComment reply,
        ITransport transport, long projectId, Guid assetId, ICommentOperation revertOperation) : base(repository,
        rootComment, transport, projectId, assetId, revertOperation)
    {
        Reply = reply;
    }

    public AlmetiaComment Reply { get; }

    public override void Begin() => repository.AddReplyIfNotExists(Comment, Reply);

    public override async Task Execute(CancellationToken cancellationToken) =>
        await transport.CreateComment(Reply, projectId, assetId, cancellationToken);
}
