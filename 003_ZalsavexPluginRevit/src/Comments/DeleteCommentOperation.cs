namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Represents an operation to delete the graphical representation of a comment and its associated data.
    /// </summary>
    internal class DeleteCommentOperation : RevitCommentOperationBase
    {
        private readonly ILogger logger;

        public DeleteCommentOperation(RevitComment target, TemporaryGraphics.ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, ILogger<DeleteCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
        {
            this.logger = logger;
        }

        protected override void ExecuteDocumentChange()
        {
            // Markers are removed only when they exist; a comment with no id or no graphics still
            // gets deleted from the repository.
            if (this.Target.RootCommentId.HasValue && this.GraphicsManager.HasGraphics(this.Target.RootCommentId.Value))
            {
                try
                {
                    this.logger.LogDebug("Removing comment graphics for id {Id}.", this.Target.RootCommentId);
                    this.GraphicsManager.Remove(this.Target.RootCommentId.Value);
                }
                catch (Exception e)
                {
                    // A failed marker removal is logged and does not stop the repository deletion.
                    this.logger.LogError(e, "Error during delete operation for comment with id {Id}.", this.Target.RootCommentId);
                }
            }

            // Removing comment from the document is done at the end of the operation.
            this.Repository.Delete(this.Target);
        }
    }
}
