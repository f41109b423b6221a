/*
 * Shared base for comment operations. It holds the target comment, its document, the graphics
 * manager and the repository. Execute hands ExecuteDocumentChange to the document's asynchronous
 * external event, so subclasses change Revit from inside that handler. ResolvePosition turns a
 * stored domain point into a Revit XYZ according to the comment type, and returns null when it
 * cannot. The second constructor has no target and sets Target to null, so subclasses built that
 * way must not use Target.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Almetia.Core.Model.Geometry;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Analysis;
    using Conversions;
    using global::Zalsavex.Plugin.Revit.ExternalEvents;
    using global::Zalsavex.Plugin.Revit.Managers;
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
    /// Base operation of Revit comment contains generic view and document related members and execution method for document change.
    /// </summary>
    internal abstract class RevitCommentOperationBase : CommentOperationBase
    {
        private readonly AsyncActionExternalEvent asyncExternalEvent;

        /// <summary>
        /// The revert operation goes to the core base; every subclass shown passes null.
        /// </summary>
        protected RevitCommentOperationBase(RevitComment target, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, ICommentOperation revertOperation)
            : base(revertOperation)
        {
            // Checked before target.Document is read below.
            target.ThrowIfNull();
            graphicsManager.ThrowIfNull();
            repository.ThrowIfNull();

            this.Target = target;
            this.Document = target.Document;
            this.GraphicsManager = graphicsManager;
            this.Repository = repository;

            // The external event of this comment's document is taken from the per-document state
            // at construction, so the operation stays bound to that document.
            this.asyncExternalEvent = PluginFacade.GetService<DocumentStateManager>()[target.Document].AsyncExternalEvent;
        }

        protected RevitCommentOperationBase(Document document, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository)
            : base(null)
        {
            document.ThrowIfNull();
            graphicsManager.ThrowIfNull();
            repository.ThrowIfNull();

            this.Target = null;
            this.Document = document;
            this.GraphicsManager = graphicsManager;
            this.Repository = repository;

            this.asyncExternalEvent = PluginFacade.GetService<DocumentStateManager>()[document].AsyncExternalEvent;
        }

        protected RevitComment Target { get; }

        protected ICommentGraphicsManager GraphicsManager { get; }

        protected Document Document { get; }

        protected RevitCommentsRepository Repository { get; }

        /// <summary>
        /// Awaits the raised event, so the caller resumes only after the document change has run or
        /// the wait is cancelled.
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            await this.asyncExternalEvent.RaiseAsync(this.ExecuteDocumentChange, cancellationToken);
        }

        /// <summary>
        /// Copies the Almetia point's X, Y and Z unscaled into a DomainPoint3D, then uses the
        /// domain overload.
        /// </summary>
        protected XYZ ResolvePosition(RevitComment comment, SheetAsset sheet, Almetia.Core.Model.Geometry.Point almetiaPoint, double toDocumentScale, ILogger logger)
        {
            var point = new DomainPoint3D(almetiaPoint.X, almetiaPoint.Y, almetiaPoint.Z);
            return this.ResolvePosition(comment, sheet, point, toDocumentScale, logger);
        }

        protected XYZ ResolvePosition(RevitComment comment, SheetAsset sheet, DomainPoint3D point3D, double toDocumentScale, ILogger logger)
        {
            // ThreeD uses only the document scale and ignores the sheet. TwoD maps sheet
            // coordinates into the sheet's view. PartiallyThreeD maps into a 3D view and needs the
            // projection transform.
            switch (comment.CommentType)
            {
                case CommentType.ThreeD:
                    return point3D.ToXYZ(toDocumentScale);
                case CommentType.TwoD:
                    // The direct cast throws if the sheet's element is not a View.
                    var view = (View)this.Document.GetElement(sheet.ViewId);
                    return point3D.ToViewXYZ(sheet.Size, sheet.ViewOutline, sheet.ModelToProjectionTransform, view);
                case CommentType.PartiallyThreeD:
                    // Without a transform the point cannot be placed. Null tells callers to keep
                    // the current position.
                    if (sheet.ModelToProjectionTransform == null)
                    {
                        logger.LogWarning("Cannot resolve position for perspective 3D view {ViewId}. Comments on perspective views published as images are not supported.", sheet.ViewId);
                        return null;
                    }

                    var view3d = (View3D)this.Document.GetElement(sheet.ViewId);
                    return point3D.ToView3dXYZ(sheet.Size, view3d, sheet.ModelToProjectionTransform, sheet.ViewDirection, sheet.ViewOutline, logger);
                // Unknown types are logged and fall through to the null return.
                default:
                    logger.LogWarning("Unknown comment type {Type} for comment {Id}.", comment.CommentType, comment.RootCommentId);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Called inside the external event handler; implementations may modify the document here.
        /// </summary>
        protected abstract void ExecuteDocumentChange();
    }
}
