/*
 * Hides comment graphics while Revit prints a document and restores them afterward.
 * DocumentPrinting closes the comment editor and hides all graphics on the main thread, and
 * DocumentPrinted validates the graphics again. The suppressedDocuments set pairs each restore
 * with one suppression, so repeated printing events are ignored. PluginFacade.ProcessSelection is
 * off while comments are hidden and is turned back on by the restore or by any failure. Handler
 * exceptions are logged as critical and never reach Revit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Comments;

internal sealed class CommentPrintSuppressionService
{
    private readonly DocumentStateManager documentStateManager;
    private readonly IRevitCommentEditorIntegration commentEditorIntegration;
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    private readonly ILogger<CommentPrintSuppressionService> logger;
    /// <summary>
    /// Holds documents whose comments are currently hidden for printing; entries are added on
    /// DocumentPrinting and removed on DocumentPrinted.
    /// </summary>
    private readonly HashSet<Document> suppressedDocuments = [];

    public CommentPrintSuppressionService(
        DocumentStateManager documentStateManager,
        IRevitCommentEditorIntegration commentEditorIntegration,
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<CommentPrintSuppressionService> logger)
    {
        this.documentStateManager = documentStateManager.ThrowIfNull();
        this.commentEditorIntegration = commentEditorIntegration.ThrowIfNull();
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
    }

    /// <summary>
    /// Unsubscribe must be called with the same application object to detach these handlers.
    /// </summary>
    public void Subscribe(Autodesk.Revit.ApplicationServices.Application application)
    {
        application.ThrowIfNull();

        application.DocumentPrinting += OnDocumentPrinting;
        application.DocumentPrinted += OnDocumentPrinted;
    }

    public void Unsubscribe(Autodesk.Revit.ApplicationServices.Application application)
    {
        application.ThrowIfNull();

        application.DocumentPrinting -= OnDocumentPrinting;
        application.DocumentPrinted -= OnDocumentPrinted;
    }

    private static void PrepareToHideComments()
    {
        // Print/PDF export can focus a Zalsavex comment editor while we are hiding or
        // restoring comment graphics. Keep those focus transitions in process.
        PluginFacade.ProcessSelection = false;
    }

    private static void RestoreProcessSelection()
    {
        PluginFacade.ProcessSelection = true;
    }

    private void SuppressComments(Document document)
    {
        PrepareToHideComments();

        // If closing or hiding fails, selection processing is restored before the exception is
        // rethrown, so the caller can undo its bookkeeping.
        try
        {
            commentEditorIntegration.Close();
            var graphicsManager = documentStateManager[document].CommentGraphicsManager;
            graphicsManager.HideAll();
        }
        catch
        {
            RestoreProcessSelection();
            throw;
        }
    }

    private void RestoreComments(Document document)
    {
        try
        {
            // The finally block restores selection processing even when validation throws.
            documentStateManager[document].CommentGraphicsManager.ValidateGraphics();
        }
        finally
        {
            RestoreProcessSelection();
        }
    }

    /// <summary>
    /// callerName is filled with the calling handler's name for the critical log entry.
    /// </summary>
    private void TryCatchGuard(Action guardedAction, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
    {
        try
        {
            guardedAction?.Invoke();
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "{HandlerName} exception.", callerName);
        }
    }

    private void OnDocumentPrinting(object sender, DocumentPrintingEventArgs e) => TryCatchGuard(() =>
    {
        var document = e.Document;
        // Only documents tracked by DocumentStateManager are handled.
        if (document is null || !documentStateManager.Documents.Contains(document))
            return;

        // If Add returns false, the document is already suppressed, so a repeated printing event
        // does nothing.
        if (!suppressedDocuments.Add(document))
            return;

        logger.LogInformation("{HandlerName}, \"{DocumentTitle}\".", nameof(OnDocumentPrinting), document.Title);

        try
        {
            mainThreadDispatcher.Invoke(() => SuppressComments(document));
        }
        catch
        {
            // The document is removed again after a failed suppression, so a later print can
            // retry.
            suppressedDocuments.Remove(document);
            throw;
        }
    });

    private void OnDocumentPrinted(object sender, DocumentPrintedEventArgs e) => TryCatchGuard(() =>
    {
        var document = e.Document;
        // If nothing was suppressed for this document, there is nothing to restore.
        if (document is null || !suppressedDocuments.Remove(document))
            return;

        logger.LogInformation("{HandlerName}, \"{DocumentTitle}\". Status {Status}.",
            nameof(OnDocumentPrinted), document.Title, e.Status);

        // If the document is no longer tracked, only selection processing is restored, since its
        // state can't be looked up.
        if (!documentStateManager.Documents.Contains(document))
        {
            RestoreProcessSelection();
            return;
        }

        try
        {
            mainThreadDispatcher.Invoke(() => RestoreComments(document));
        }
        catch
        {
            RestoreProcessSelection();
            throw;
        }
    });
}
