namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Zalsavex.Plugin.Core.Models.Domain;

    /// <summary>
    /// The comment editor's link to the comment graphics (the editor of a comment whose marker is hidden closes) and
    /// the comment that the first text sent for a placed comment creates.
    /// </summary>
    internal partial class RevitCommentEditorPluginIntegration
    {
        /// <summary>
        /// Closes the editor when the marker of its comment is hidden in the active document. A change of another
        /// comment is ignored; no id means any change.
        /// </summary>
        public void ForceCloseEditorIfHidden(Guid? changedCommentId = null)
        {
            if (currentComment?.RootCommentId is not { } currentCommentId)
            {
                return;
            }

            if (changedCommentId.HasValue && changedCommentId.Value != currentCommentId)
            {
                return;
            }

            if (documentStateManager.Active?.CommentGraphicsManager.IsCommentVisible(currentCommentId) == false)
            {
                ForceCloseEditor();
            }
        }

        /// <summary>
        /// A placed comment's first text: its id, camera, status and target point, with the text and the current user
        /// as author.
        /// </summary>
        private DomainComment CreateNewComment(string content, RevitComment revitComment)
        {
            var root = revitComment.RootComment;
            return new DomainComment
            {
                Content = content ?? string.Empty,
                ObjectId = revitComment.RootCommentId!.Value,
                CameraTransformationMatrix = root?.CameraTransformationMatrix,
                CameraTarget = root?.CameraTarget,
                CameraTargetUnit = root?.CameraTargetUnit,
                CameraProjectionType = root?.CameraProjectionType,
                CameraFieldOfViewDegrees = root?.CameraFieldOfViewDegrees,
                CameraZoom = root?.CameraZoom,
                CameraAspect = root?.CameraAspect,
                CameraNear = root?.CameraNear,
                CameraFar = root?.CameraFar,
                CameraLeft = root?.CameraLeft,
                CameraRight = root?.CameraRight,
                CameraBottom = root?.CameraBottom,
                CameraTop = root?.CameraTop,
                Status = root?.Status,
                TargetPoint = root?.TargetPoint,
                CreatedBy = GetCurrentUserDisplayNameString(),
            };
        }
    }
}
