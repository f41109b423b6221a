/*
 * Each operation applies a comment change to the local repository in Begin and then sends it to
 * the backend through the transport in Execute. The shared base holds the repository, transport,
 * project, asset id and optional board id used by both steps, plus the optional revert operation
 * passed on to CommentOperationBase. Creating a comment adds the whole plugin comment locally and
 * sends its root comment. Creating a reply adds the reply locally only if no reply with the same
 * ObjectId exists, then sends just that reply.
 */
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments
{
    public abstract class BackendCommentOperationBase : CommentOperationBase
    {
        protected readonly ICommentsRepository repository;
        protected readonly ITransport transport;
        protected readonly DomainProject project;
        protected readonly Guid assetId;
        protected readonly Guid? boardId;

        public PluginComment Comment { get; }
        /// <summary>
        /// boardId may be null; it is handed to the transport unchanged.
        /// </summary>
        protected BackendCommentOperationBase(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation? revertOperation) : base(revertOperation)
        {
            this.repository = repository;
            Comment = rootComment;
            this.transport = transport;
            this.project = project;
            this.assetId = assetId;
            this.boardId = boardId;
        }
    }

    public class CreateCommentBackendOperation : BackendCommentOperationBase
    {
        public CreateCommentBackendOperation(ICommentsRepository repository, PluginComment rootComment, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation? revertOperation) : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
        {
        }

        public override void Begin()
        {
            // Runs before Execute, so the comment is visible locally while the backend call is
            // still pending.
            repository.Add(Comment);
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            // Only the root comment is sent. RootComment must be set; the null-forgiving operator
            // only silences the compiler.
            await transport.CreateComment(Comment.RootComment!, project, assetId, boardId, cancellationToken);
        }
    }

    public class CreateReplyBackendOperation(ICommentsRepository repository, PluginComment rootComment, DomainComment reply, ITransport transport, DomainProject project, Guid assetId, Guid? boardId, ICommentOperation? revertOperation) : BackendCommentOperationBase(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
        public DomainComment Reply { get; } = reply;

        public override void Begin()
        {
            // Checking by ObjectId keeps a repeated Begin from adding the same reply twice.
            repository.AddReplyIfNotExists(Comment, Reply);
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            await transport.CreateComment(Reply, project, assetId, boardId, cancellationToken);
        }
    }
}
