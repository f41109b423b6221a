/*
 * Applies edits to an existing comment. It recomputes the Revit position from the root comment's
 * target point. It refreshes the icon and visibility only for comments that are shown and already
 * drawn. It then saves the target to the repository. The position and refresh steps catch their
 * own exceptions, so Repository.Modify runs even when they fail.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Autodesk.Revit.DB;
    using Conversions;
    using Microsoft.Extensions.Logging;
    using Zalsavex.Plugin.Core.Comments;
    using Zalsavex.Plugin.Core.Models.Domain;
    using Zalsavex.Plugin.Revit.Conversions.Extensions;
    using Zalsavex.Plugin.Revit.Extensions;
    using Zalsavex.Plugin.Revit.Models.Sheets;
    using Zalsavex.Plugin.Revit.TemporaryGraphics;

    /// <summary>
    /// A operation to modify a comment, where the target is the modified comment.
    /// </summary>
    internal class ModifyCommentOperation : RevitCommentOperationBase
    {
        private readonly SheetAsset sheet;

        private readonly double toDocumentScale;

        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;

        private readonly ILogger logger;

        public ModifyCommentOperation(RevitComment target, SheetAsset sheet, double toDocumentScale, IRevitCommentEditorIntegration revitCommentEditorIntegration, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, ILogger<ModifyCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
        {
            if (target.RootComment == null || target.RootCommentId == Guid.Empty)
            {
                throw new InvalidOperationException("Almetia comment is not valid for target.");
            }

            this.sheet = sheet;
            this.toDocumentScale = toDocumentScale;
            this.revitCommentEditorIntegration = revitCommentEditorIntegration;
            this.logger = logger;
        }

        protected override void ExecuteDocumentChange()
        {
            this.UpdatePosition();

            // Existing graphics are refreshed; this operation never creates graphics for a comment
            // that has none.
            if (this.GraphicsManager.ShowComments && this.GraphicsManager.HasGraphics(this.Target.RootCommentId.Value))
            {
                this.RefreshGraphics();
            }

            // Runs last, so the stored comment carries any position just updated.
            this.Repository.Modify(this.Target);
        }

        private void UpdatePosition()
        {
            // A comment without a target point keeps its current Position.
            if (this.Target.RootComment.TargetPoint is not { } point)
            {
                return;
            }

            try
            {
                var xyz = this.ResolvePosition(this.Target, this.sheet, point, this.toDocumentScale, this.logger);

                // An unresolvable point leaves Position unchanged.
                if (xyz == null)
                {
                    return;
                }

                // IsEqualTo compares within Revit's tolerance, so tiny differences neither
                // overwrite the position nor log a move.
                if (this.Target.Position == null || !xyz.IsEqualTo(this.Target.Position))
                {
                    this.Target.Position = xyz;
                    this.logger.LogDebug("Updating comment {Id} to new position.", this.Target.RootCommentId);
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error resolving position for comment {Id}.", this.Target.RootComment?.ObjectId);
            }
        }

        private void RefreshGraphics()
        {
            try
            {
                this.GraphicsManager.RefreshIconAndVisibility(this.Target.RootCommentId.Value);
                // Runs only if the icon refresh did not throw.
                this.revitCommentEditorIntegration.ForceCloseEditorIfHidden(this.Target.RootCommentId);
            }
            catch (Exception e)
            {
                // If graphics refresh fails, log the error and continue with the repository modification
                this.logger.LogError(e, "Error refreshing graphics for comment {Id}.", this.Target.RootComment?.ObjectId);
            }
        }
    }
}
