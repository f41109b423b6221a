using Almetia.Core.Model.Geometry;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Represents a base class for Revit operations related to comments.
/// </summary>
internal abstract class RevitCommentOperationBase : CommentOperationBase
{
    /// <summary>
    /// Every document change is marshalled through the document's external event, because the Revit
    /// API may only be called from its own context.
    /// </summary>
    private readonly AsyncActionExternalEvent asyncExternalEvent;
    
    /// <summary>
    /// Gets the comment instance targeted by the operation.
    /// </summary>
    protected RevitComment Target { get; }

    /// <summary>
    /// Gets the document comments manager.
    /// </summary>
    protected ICommentGraphicsManager GraphicsManager { get; }

    /// <summary>
    /// Gets the document targeted by the operation.
    /// </summary>
    protected Document Document { get; }

    /// <summary>
    /// Gets the Almetia comments repository.
    /// </summary>
    protected RevitCommentsRepository Repository { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitCommentOperationBase"/> class.
    /// </summary>
    protected RevitCommentOperationBase(RevitComment target,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ICommentOperation? revertOperation)
        : base(revertOperation)
    {
        target.ThrowIfNull(nameof(target));
        graphicsManager.ThrowIfNull(nameof(graphicsManager));
        repository.ThrowIfNull(nameof(repository));

        Target = target;
        Document = target.Document;
        GraphicsManager = graphicsManager;
        Repository = repository;

        // Both constructors require the document to be registered with the state manager before an
        // operation is built.
        var documentStateManager = PluginFacade.GetService<DocumentStateManager>();
        asyncExternalEvent = documentStateManager[target.Document].AsyncExternalEvent;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitCommentOperationBase"/> class.
    /// </summary>
    protected RevitCommentOperationBase(Document document,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository)
            : base(null)
    {
        document.ThrowIfNull(nameof(document));
        graphicsManager.ThrowIfNull(nameof(graphicsManager));
        repository.ThrowIfNull(nameof(repository));

        // Operations built from a document alone have no target, so subclasses using this
        // constructor must not read Target.
        Target = null;
        Document = document;
        GraphicsManager = graphicsManager;
        Repository = repository;

        var documentStateManager = PluginFacade.GetService<DocumentStateManager>();
        asyncExternalEvent = documentStateManager[document].AsyncExternalEvent;
    }

    /// <summary>
    /// Resolves the Autodesk Revit target position of a domain point using the provided sheet.
    /// </summary>
    /// <param name="comment">The Revit comment.</param>
    /// <param name="sheet">The Revit sheet.</param>
    /// <param name="almetiaPoint">The target Almetia point.</param>
    /// <param name="toDocumentScale">The Almetia scale to document scale factor.</param>
    /// <param name="logger">The logger instance.</param>
    /// <returns>The Autodesk Revit position, or <see langword="null"/> if it the sheet doesn't allow comments.</returns>
    protected XYZ? ResolvePosition(RevitComment comment, SheetAsset sheet, Point almetiaPoint, double toDocumentScale, ILogger logger)
    {
        // Copies the service point into a domain point so both overloads share one conversion
        // path.
        var point3D = new DomainPoint3D(almetiaPoint.X, almetiaPoint.Y, almetiaPoint.Z);
        return ResolvePosition(comment, sheet, point3D, toDocumentScale, logger);
    }

    /// <summary>
    /// Resolves the Autodesk Revit target position of a domain point using the provided sheet.
    /// </summary>
    protected XYZ? ResolvePosition(RevitComment comment, SheetAsset sheet, DomainPoint3D point3D, double toDocumentScale, ILogger logger)
    {
        // Returns null instead of throwing for unsupported cases, so callers must skip placement
        // when no position comes back.
        switch (comment.CommentType)
        {
            case CommentType.ThreeD:
                return point3D.ToXYZ(toDocumentScale);
            case CommentType.TwoD:
                // The sheet's view is resolved from the operation's document, so the sheet must
                // belong to that document.
                var view = (View) Document.GetElement(sheet.ViewId);
                return point3D.ToViewXYZ(sheet.Size, sheet.ViewOutline, sheet.ModelToProjectionTransform, view);
            case CommentType.PartiallyThreeD:
                // Without a model-to-projection transform the view is a perspective view published
                // as an image, so no point can be mapped back into the model.
                if (sheet.ModelToProjectionTransform == null)
                {
                    logger.LogWarning("Cannot resolve position for perspective 3D view {ViewId}. Comments on perspective views published as images are not supported.", sheet.ViewId);
                    return null;
                }
                // Partially 3D comments assume the sheet view is a 3D view; any other view type
                // fails the cast.
                var view3D = (View3D)Document.GetElement(sheet.ViewId);
                return point3D.ToView3dXYZ(sheet.Size, view3D, sheet.ModelToProjectionTransform, sheet.ViewDirection, sheet.ViewOutline, logger);
        }

        logger.LogWarning("Unknown comment type {Type} for comment {Id}.", comment.CommentType, comment.RootCommentId);
        return null;
    }
    
    /// <summary>
    /// Executes the operations asynchronously.
    /// </summary>
    public override async Task Execute(CancellationToken cancellationToken)
    {
        // Completes once the external event has run the change, and honours cancellation while
        // waiting.
        await asyncExternalEvent.RaiseAsync(ExecuteDocumentChange, cancellationToken);
    }

    /// <summary>
    /// Executes the changes related to the specific operation.
    /// </summary>
    protected abstract void ExecuteDocumentChange();
}
