/*
 * Rescales a 2D comment's placement when its sheet changes size. Begin scales the root comment's
 * camera target, camera translation and target point in memory and writes the comment to the
 * repository. Execute then sends the root comment to the backend through the transport. Begin must
 * run first, because Execute sends whatever values Begin wrote.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models.Sheets;
using OperationException = Zalsavex.Plugin.Core.Exceptions.CommentOperationException;

namespace Zalsavex.Plugin.Revit.Comments;

public class Scale2DCommentOperation : BackendCommentOperationBase
{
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
        SheetAsset newSheet) :
        base(repository, rootComment, transport, project, assetId, boardId, revertOperation)
    {
        this.oldSheet = oldSheet;
        this.newSheet = newSheet;
    }

    public override void Begin()
    {
        if (Comment.RootComment?.CameraTarget is null)
        {
            throw new OperationException("Comment target is null.");
        }

        // Each axis scales by new size over old size. For example, if the width goes from 420 to
        // 840, scaleX is 2, so an X of 100 becomes 200. Z is never scaled.
        var scaleX = newSheet.Size.Width / oldSheet.Size.Width;
        var scaleY = newSheet.Size.Height / oldSheet.Size.Height;

        // Compute the new camera target
        DomainPoint3D t = Comment.RootComment.CameraTarget.Value;
        // If a later check throws, this new camera target stays on the in-memory comment, but the
        // repository is not updated.
        Comment.RootComment.CameraTarget = new DomainPoint3D(t.X * scaleX, t.Y * scaleY, t.Z);

        // Scale the translation part of the camera transformation matrix
        double[]? m = Comment.RootComment?.CameraTransformationMatrix;
        // Entries 12 and 13 are the translation values scaled below, so an array with fewer than
        // 14 entries is rejected.
        if (m is null || m.Length < 14)
        {
            throw new OperationException("Camera transform is null.");
        }

        // m is the comment's own array, so scaling writes directly into the comment.
        m[12] *= scaleX;
        m[13] *= scaleY;

        // Compute TargetPoint
        if (Comment.RootComment?.TargetPoint is null)
        {
            throw new OperationException("Comment target is null.");
        }

        DomainPoint3D pos = Comment.RootComment.TargetPoint.Value;
        Comment.RootComment.TargetPoint = new DomainPoint3D(pos.X * scaleX, pos.Y * scaleY, pos.Z);

        // The repository receives the comment only after all three checks have passed and every
        // value has been scaled.
        repository.Modify(Comment);
    }

    public override async Task Execute(CancellationToken cancellationToken)
    {
        DomainComment comment = Comment.RootComment;
        await transport.UpdateComment(comment, project, assetId, boardId, cancellationToken);
    }
}
