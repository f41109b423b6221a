/*
 * Places a new comment's position and symbol. The constructor requires a root comment and a
 * non-empty root id. AddCommentGraphics turns the domain target point into a Revit point through
 * the base ResolvePosition, using the sheet and the document scale. It stores that point on the
 * target and draws graphics only while comments are shown. Errors are logged and not rethrown.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Autodesk.Revit.DB;
    using Managers;
    using Microsoft.Extensions.Logging;
    using Zalsavex.Plugin.Core.Comments;
    using Zalsavex.Plugin.Core.Models.Domain;
    using Zalsavex.Plugin.Revit.Conversions.Extensions;
    using Zalsavex.Plugin.Revit.Extensions;
    using Zalsavex.Plugin.Revit.Models.Sheets;
    using Zalsavex.Plugin.Revit.TemporaryGraphics;
    using CoreComment = Zalsavex.Plugin.Core.Models.Domain.DomainComment;

    /// <summary>
    /// Operation to create a comment in the Revit document.
    /// </summary>
    internal partial class CreateCommentOperation : RevitCommentOperationBase
    {
        private readonly SheetAsset sheet;

        private readonly double toDocumentScale;

        private readonly ILogger logger;

        /// <summary>
        /// Passes no revert operation to the base.
        /// </summary>
        public CreateCommentOperation(RevitComment target, SheetAsset sheet, double toDocumentScale, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, ILogger<CreateCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
        {
            // Both values are needed later: RootComment.ObjectId keys the graphics.
            if (target.RootComment == null || target.RootCommentId == Guid.Empty)
            {
                throw new InvalidOperationException("Almetia comment is not valid for target.");
            }

            this.sheet = sheet;
            this.toDocumentScale = toDocumentScale;
            this.logger = logger;
        }

        private void AddCommentGraphics(DomainPoint3D targetPoint)
        {
            try
            {
                var point = this.ResolvePosition(this.Target, this.sheet, targetPoint, this.toDocumentScale, this.logger);

                // Null means an unknown comment type, or a partially 3D comment whose sheet has no
                // model-to-projection transform; the target's Position is then left as it was.
                if (point == null)
                {
                    return;
                }

                // Set the position of the comment
                this.Target.Position = point;

                // If comments are not visible, return
                if (!this.GraphicsManager.ShowComments)
                {
                    // The position has already been stored, so hidden comments still get their
                    // position updated.
                    return;
                }

                // Add comment to the graphics manager
                this.logger.LogDebug("Creating comment graphics for comment with id {Id}.", this.Target.RootComment?.ObjectId);
                this.GraphicsManager.CreateCommentGraphics(point, this.Target.OwnerViewId, this.Target.RootComment.ObjectId);
            }
            catch (Exception e)
            {
                // If the failure comes after the position assignment, the new Position stays on
                // the target.
                this.logger.LogError(e, "Error during comment graphics creation for comment {Id}.", this.Target.RootComment?.ObjectId);
            }
        }
    }
}
