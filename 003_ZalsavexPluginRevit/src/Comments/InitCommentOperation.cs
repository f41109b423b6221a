/*
 * Places a freshly created comment. The constructor requires an editor callback, a set position
 * and a valid root comment, so that execution can use them directly. When run through the external
 * event, it draws the symbol, adds the comment to the repository and opens the editor, in that
 * order. If one step throws, the later steps are skipped, and the error is only logged.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Microsoft.Extensions.Logging;
    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Comments;
    using Zalsavex.Plugin.Revit.TemporaryGraphics;

    /// <summary>
    /// Represents an operation to initialize a comment in the Revit application. It creates the graphical representation (symbol), adds the comment to the repository and opens the editor.
    /// </summary>
    internal class InitCommentOperation : RevitCommentOperationBase
    {
        private readonly ILogger logger;

        private readonly Action<RevitComment> openEditor;

        public InitCommentOperation(RevitComment target, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, Action<RevitComment> openEditor, ILogger<InitCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
        {
            // ThrowIfNull returns its argument, so the check and the assignment happen together.
            this.openEditor = openEditor.ThrowIfNull();
            this.logger = logger;

            if (target.Position == null)
            {
                throw new InvalidOperationException("Position is not set for the target.");
            }

            if (target.RootComment == null || target.RootCommentId == Guid.Empty)
            {
                throw new InvalidOperationException("Almetia comment is not valid for target.");
            }
        }

        protected override void ExecuteDocumentChange()
        {
            try
            {
                this.logger.LogDebug("Initializing comment with id {Id}.", this.Target.RootCommentId);
                // Unlike create and modify, this step draws even when comments are hidden.
                this.GraphicsManager.CreateCommentGraphics(this.Target.Position, this.Target.OwnerViewId, this.Target.RootComment.ObjectId);
                // The comment is added after its graphics exist, and before the editor receives
                // it.
                this.Repository.Add(this.Target);
                this.openEditor.Invoke(this.Target);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error during initialization operation for comment with id {Id}.", this.Target.RootCommentId);
            }
        }
    }
}
