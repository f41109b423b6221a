/*
 * Hides comment graphics while Revit prints a document and brings them back afterwards. On
 * DocumentPrinting, a document known to the state manager is added to suppressedDocuments, and on
 * the main thread selection processing is turned off, the comment editor is closed and all
 * graphics are hidden. DocumentPrinted acts only on documents found in that set: it validates
 * their graphics and restores selection processing, or only restores selection if the document is
 * no longer tracked. TryCatchGuard logs and swallows handler exceptions after the failure paths
 * have undone the set entry or the selection flag.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Comments
{
    /// <summary>
    /// Hides pin graphics for the duration of Revit printing and restores normal.
    /// </summary>
    internal sealed class CommentPrintSuppressionService
    {
        private readonly DocumentStateManager documentStateManager;
        private readonly IRevitCommentEditorIntegration commentEditorIntegration;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly ILogger<CommentPrintSuppressionService> logger;
        /// <summary>
        /// Links each printing event to its printed event; a second printing event for the same
        /// document before it is printed is ignored, so hiding runs once.
        /// </summary>
        private readonly HashSet<Document> suppressedDocuments = new();

        public CommentPrintSuppressionService(
            DocumentStateManager documentStateManager,
            IRevitCommentEditorIntegration commentEditorIntegration,
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<CommentPrintSuppressionService> logger)
        {
            this.documentStateManager = documentStateManager.ThrowIfNull();
            this.commentEditorIntegration = commentEditorIntegration.ThrowIfNull(nameof(commentEditorIntegration));
            this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull();
            this.logger = logger.ThrowIfNull();
        }

        /// <summary>
        /// Each call adds the handlers again, so pair it with Unsubscribe on the same application.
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

        /// <summary>
        /// Both helpers toggle the global selection flag that the drag hook also uses.
        /// </summary>
        private static void PrepareToHideComments()
        {
            PluginFacade.ProcessSelection = false;
        }

        private static void RestoreProcessSelection()
        {
            PluginFacade.ProcessSelection = true;
        }

        /// <summary>
        /// Caller must run on the Revit main thread. Selection processing is turned off first.
        /// </summary>
        private void SuppressComments(Document document)
        {
            // If closing the editor or hiding throws, selection is turned back on before the error
            // is rethrown to the dispatcher call.
            PrepareToHideComments();
            try
            {
                commentEditorIntegration.Close();
                var state = documentStateManager[document];
                state.CommentGraphicsManager.HideAll();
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
                var state = documentStateManager[document];
                // Graphics are brought back by validation; the finally block restores selection
                // even if validation throws.
                state.CommentGraphicsManager.ValidateGraphics();
            }
            finally
            {
                RestoreProcessSelection();
            }
        }

        /// <summary>
        /// Logs any exception at critical level under the handler name and never rethrows, so the
        /// Revit event handler returns normally.
        /// </summary>
        private void TryCatchGuard(Action? guardedAction, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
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

        private void OnDocumentPrinting(object? sender, DocumentPrintingEventArgs e)
        {
            TryCatchGuard(() =>
            {
                var document = e.Document;
                if (document == null || !documentStateManager.Documents.Contains(document))
                    return;
                // Add returns false for a document already suppressed.
                if (!suppressedDocuments.Add(document))
                    return;
                logger.LogInformation("{HandlerName}, \"{DocumentTitle}\".", nameof(OnDocumentPrinting), document.Title);
                try
                {
                    mainThreadDispatcher.Invoke(() =>
                    {
                        SuppressComments(document);
                    });
                }
                catch
                {
                    // If hiding failed, the entry is removed so the matching printed event does no
                    // restore.
                    suppressedDocuments.Remove(document);
                    throw;
                }
            }, nameof(OnDocumentPrinting));
        }

        private void OnDocumentPrinted(object? sender, DocumentPrintedEventArgs e)
        {
            TryCatchGuard(() =>
            {
                var document = e.Document;
                // Remove both checks and consumes the entry, so each suppression is restored at
                // most once.
                if (document == null || !suppressedDocuments.Remove(document))
                    return;
                logger.LogInformation("{HandlerName}, \"{DocumentTitle}\". Status {Status}.", nameof(OnDocumentPrinted), document.Title, e.Status);
                // A document that is no longer tracked has no state to validate, so only the
                // selection flag is restored.
                if (!documentStateManager.Documents.Contains(document))
                {
                    RestoreProcessSelection();
                    return;
                }
                try
                {
                    mainThreadDispatcher.Invoke(() =>
                    {
                        RestoreComments(document);
                    });
                }
                catch
                {
                    // If the dispatched restore throws, the selection flag is still turned back on
                    // before the error goes to TryCatchGuard.
                    RestoreProcessSelection();
                    throw;
                }
            }, nameof(OnDocumentPrinted));
        }
    }
}
