/*
 * Rescales a comment's stored positions when a sheet changes size, then sends the result to the
 * backend. Begin scales the root comment's camera target, two camera-transform entries and target
 * point by the new-to-old sheet size ratios, leaving Z unchanged, and stores the comment in the
 * local repository. Execute later sends that same root comment through the transport, so Begin is
 * expected to run first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Comments
{
    public class Scale2DCommentOperation : BackendCommentOperationBase
    {
        /// <summary>
        /// The old sheet's size is the divisor in every ratio, and the new sheet's size is the
        /// multiplier.
        /// </summary>
        private readonly SheetAsset oldSheet;
        private readonly SheetAsset newSheet;

        public Scale2DCommentOperation(
            ICommentsRepository repository,
            PluginComment rootComment,
            ITransport transport,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            ICommentOperation revertOperation,
            SheetAsset oldSheet,
            SheetAsset newSheet)
            : base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
        {
            this.oldSheet = oldSheet;
            this.newSheet = newSheet;
        }

        public override void Begin()
        {
            if (Comment.RootComment?.CameraTarget is null)
            {
                throw new CommentOperationException("Comment target is null.");
            }

            // For example, a width of 400 growing to 800 gives widthRatio 2, so an X of 50 becomes
            // 100.
            var widthRatio = newSheet.Size.Width / oldSheet.Size.Width;
            var heightRatio = newSheet.Size.Height / oldSheet.Size.Height;

            var oldTarget = Comment.RootComment.CameraTarget.Value;
            Comment.RootComment.CameraTarget = new DomainPoint3D(
                oldTarget.X * widthRatio,
                oldTarget.Y * heightRatio,
                oldTarget.Z);

            var transform = Comment.RootComment?.CameraTransformationMatrix;

            // Requiring at least 14 entries guarantees that indices 12 and 13 exist.
            if (transform is null || transform.Length < 14)
            {
                throw new CommentOperationException("Camera transform is null.");
            }

            // Index 12 follows the width ratio and index 13 the height ratio, written back into
            // the same array.
            transform[12] = transform[12] * widthRatio;
            transform[13] = transform[13] * heightRatio;

            if (Comment.RootComment?.TargetPoint is null)
            {
                throw new CommentOperationException("Comment target is null.");
            }

            var newTarget = Comment.RootComment.TargetPoint.Value;

            Comment.RootComment.TargetPoint = new DomainPoint3D(
                newTarget.X * widthRatio,
                newTarget.Y * heightRatio,
                newTarget.Z);


            // The comment is stored only after all three values are scaled.
            repository.Modify(Comment);
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            var rootComment = Comment.RootComment;
            // Sends the comment Begin updated, passing the cancellation token on.
            await transport.UpdateComment(rootComment, project, assetId, boardId, cancellationToken);
        }
    }
}
