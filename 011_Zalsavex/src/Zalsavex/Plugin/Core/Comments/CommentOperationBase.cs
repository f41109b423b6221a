/*
 * Comment operations that each apply one change to an ICommentsRepository. The abstract base
 * stores an optional revert operation, given only through the constructor, and a Begin hook that
 * does nothing by default. Each concrete class keeps the repository, the PluginComment root and,
 * for reply operations, the DomainComment reply. Its Execute makes one synchronous repository call
 * and returns an already completed task, so the cancellation token is never checked. None of these
 * classes override Begin, so all their work happens in Execute.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Comments
{
    public abstract class CommentOperationBase : ICommentOperation
    {
        /// <summary>
        /// Runs the operation; subclasses may complete synchronously, as every class in this file
        /// does.
        /// </summary>
        public abstract Task Execute(CancellationToken cancellationToken);

        /// <summary>
        /// Has a private setter and is assigned only in the constructor; it is null when the
        /// operation is built without a revert operation, as DeleteReplyRepositoryOperation always
        /// is.
        /// </summary>
        public ICommentOperation RevertOperation { get; private set; }

        protected CommentOperationBase(ICommentOperation revertOperation)
        {
            RevertOperation = revertOperation;
        }

        /// <summary>
        /// Virtual no-op, so a subclass that does not override it has no work to do before Execute.
        /// </summary>
        public virtual void Begin()
        {
        }
    }

    public class CreateCommentRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;

        public CreateCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            this.repository = repository;
            this.rootComment = rootComment;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            // Adds the root comment to the repository, then reports completion at once.
            repository.Add(rootComment);
            return Task.CompletedTask;
        }
    }

    public class CreateReplyRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;
        private readonly Models.Domain.DomainComment reply;

        public CreateReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, Models.Domain.DomainComment reply, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            this.repository = repository;
            this.rootComment = rootComment;
            this.reply = reply;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            // The reply is stored against its root comment, so the repository gets both.
            repository.AddReply(rootComment, reply);
            return Task.CompletedTask;
        }
    }

    public class ModifyCommentRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;

        public ModifyCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            this.repository = repository;
            this.rootComment = rootComment;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            // Passes the root comment object itself, so the repository receives the edits already
            // made to it.
            repository.Modify(rootComment);
            return Task.CompletedTask;
        }
    }

    public class ModifyReplyRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;
        private readonly Models.Domain.DomainComment reply;

        public ModifyReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, Models.Domain.DomainComment reply, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            this.repository = repository;
            this.rootComment = rootComment;
            this.reply = reply;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            repository.ModifyReply(rootComment, reply);
            return Task.CompletedTask;
        }
    }

    public class DeleteCommentRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;

        public DeleteCommentRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            this.repository = repository;
            this.rootComment = rootComment;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            // Removes the root comment; any effect on its replies depends on the repository.
            repository.Delete(rootComment);
            return Task.CompletedTask;
        }
    }

    public class DeleteReplyRepositoryOperation : CommentOperationBase
    {
        private readonly ICommentsRepository repository;
        private readonly PluginComment rootComment;
        private readonly Models.Domain.DomainComment reply;

        /// <summary>
        /// Unlike the other operations, this constructor takes no revert operation and always
        /// passes null to the base.
        /// </summary>
        public DeleteReplyRepositoryOperation(ICommentsRepository repository, PluginComment rootComment, Models.Domain.DomainComment reply)
            : base(null)
        {
            this.repository = repository;
            this.rootComment = rootComment;
            this.reply = reply;
        }

        public override Task Execute(CancellationToken cancellationToken)
        {
            // Removes only the reply, identified together with its root comment.
            repository.DeleteReply(rootComment, reply);
            return Task.CompletedTask;
        }
    }
}
