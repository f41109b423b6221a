using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Managers
{
    /// <summary>
    /// Manages Revit document lifecycle events and coordinates with Zalsavex application state.
    /// </summary>
    internal sealed class RevitDocumentLifecycleManager
    {
        private readonly DocumentStateManager documentStateManager;
        private readonly IRevitCommentEditorIntegration commentEditorIntegration;
        private readonly ZalsavexRibbonPanel ribbonPanel;
        private readonly ModalsHelper modalsHelper;
        private readonly ILogger logger;

        /// <summary>
        /// Gets the active document state, if any.
        /// </summary>
        public DocumentState Active => documentStateManager.Active;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitDocumentLifecycleManager"/> class.
        /// </summary>
        /// <param name="documentStateManager">The document state manager.</param>
        /// <param name="commentEditorIntegration">The comment editor integration.</param>
        /// <param name="ribbonPanel">The Zalsavex ribbon panel.</param>
        /// <param name="modalsHelper">The modals helper.</param>
        /// <param name="logger">The logger.</param>
        public RevitDocumentLifecycleManager(
            DocumentStateManager documentStateManager,
            IRevitCommentEditorIntegration commentEditorIntegration,
            ZalsavexRibbonPanel ribbonPanel,
            ModalsHelper modalsHelper,
            ILogger<RevitDocumentLifecycleManager> logger)
        {
            this.documentStateManager = documentStateManager.ThrowIfNull();
            this.commentEditorIntegration = commentEditorIntegration.ThrowIfNull();
            this.ribbonPanel = ribbonPanel.ThrowIfNull();
            this.modalsHelper = modalsHelper.ThrowIfNull();
            this.logger = logger.ThrowIfNull();
        }

        #region Document Event Handlers

        /// <summary>
        /// Handles the document lifecycle: always keeps a streaming state per document so background stream
        /// updates can be stored persistently; Zalsavex UI activation is limited to the Revit-active document.
        /// </summary>
        public void HandleDocument(Document document)
        {
            if (document == null)
            {
                logger.LogWarning("Document is null, skipping handling.");
                return;
            }

            // Captured before the state is created, so the print-service check below runs only the
            // first time this document is handled.
            var isNewStreamingState = !documentStateManager.HasState(document);
            if (isNewStreamingState)
            {
                documentStateManager.CreateStreamingState(document);
            }

            // A document that is not UI-active still gets a streaming state so background updates
            // can be stored, but it never becomes the Zalsavex active state here.
            if (!IsUIActiveDocument(document))
            {
                logger.LogDebug(
                    "Document \"{DocumentTitle}\" is not UI-active; streaming state created without activating.",
                    document.Title);
                return;
            }

            ActivateZalsavexDocument(document);

            if (isNewStreamingState && !documentStateManager[document].SheetSetManager.TryEnsurePrintAvailable())
            {
                // The modal is shown off the calling thread so the document event handler returns
                // without waiting on the dialog.
                Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
            }
        }

        /// <summary>
        /// Handles document save events.
        /// </summary>
        public void HandleSave(Document document)
        {
            if (document is null)
            {
                logger.LogWarning("Document is null, skipping handle save.");
                return;
            }

            // The indexer is used without HasState, so this assumes a state was created for the
            // document earlier by HandleDocument.
            var documentState = documentStateManager[document];
            if (documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus)
            {
                documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus = false;
            }
        }

        /// <summary>
        /// Handles document save with path properties (Save As functionality).
        /// </summary>
        public void HandleSaveAs(Document document, string originalPath)
        {
            if (document == null)
            {
                logger.LogWarning("Document is null, skipping handle save as.");
                return;
            }

            var documentState = documentStateManager[document];
            // A non-empty original path means the model was saved under a new path. The geometry
            // selection is cleared to Guid.Empty and streaming is turned off, so the copy does not
            // keep streaming into the old asset.
            if (!string.IsNullOrEmpty(originalPath))
            {
                documentState.GeometrySelection.Apply(
                    new AssetSelectionIntent(
                        AssetSelectionChangeReason.HostLifecycle,
                        Guid.Empty,
                        documentState.GeometryAsset.Name));
                documentState.StreamEnabled = false;

                if (string.Equals(
                    documentState.NoodleProjectViewModel.ActivePanel,
                    "streaming",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The streaming panel no longer applies after streaming is turned off, so the
                    // UI is moved to the share panel.
                    documentState.NoodleProjectViewModel.ActivePanel = "share";
                }
            }

            // Save As also counts as a save, so the save-recommended flag is cleared as well.
            HandleSave(document);
        }

        /// <summary>
        /// Handles document closing events.
        /// </summary>
        public void HandleClosing(Document document)
        {
            if (document == null)
            {
                logger.LogWarning("Document is null, skipping handle closing.");
                return;
            }

            var documentState = documentStateManager[document];
            // Comments are cleared by refreshing with an empty list before the state is deleted.
            documentState?.BackendCommentMonitor.RefreshComments(new List<Zalsavex.Plugin.Core.Models.Domain.DomainComment>());

            var active = documentStateManager.Active;
            // Reset and cancellation apply only when the closing document owns the active state.
            // Closing a background document leaves the active one untouched.
            if (active != null && ReferenceEquals(active, documentState))
            {
                // IsClosing is set before Reset and the cancellations, so work observing the flag
                // can tell shutdown apart from a normal reset.
                active.IsClosing = true;
                active.Reset();

                active.CancellationTokenSource.Cancel();
                active.SheetSetCancellationTokenSource.Cancel();
            }

            // Runs for every closing document, active or not, so no state outlives its document.
            documentStateManager.DeleteStreamingState(document);
        }

        /// <summary>
        /// Clears document-bound Revit integration after a Zalsavex document has been unloaded.
        /// </summary>
        public void HandleClosed()
        {
            // When no documents remain there is nothing to activate, so the active state is
            // cleared and the pane toggle is turned off.
            if (RevitContext.UiApplication.Application.Documents.IsEmpty)
            {
                documentStateManager.ActivateState(null);
                ribbonPanel.UpdatePaneToggleState(false);
                return;
            }

            SyncActiveToUIDocument();
        }

        /// <summary>
        /// Handles document reload latest events.
        /// </summary>
        public void HandleReloadLatest(Document document)
        {
            var documentState = documentStateManager[document];

            // Read before the storage reload, because a reload may replace the state's document ID
            // and change the outcome.
            var saveLocalAfter = documentState.LatestSynchronizationOptions?.SaveLocalAfter ?? false;
            var previousDocumentId = documentState.DocumentId;

            // Override document metadata from the Revit model
            if (!documentState.TryReadStorage())
            {
                // If the stored metadata cannot be read, the ID is reset, so it differs from the
                // previous ID and the project is treated as disconnected.
                documentState.ResetDocumentId();
            }

            if (previousDocumentId != documentState.DocumentId)
            {
                // The document ID changed, so the project is disconnected from the cloud
                documentState.ChangeProject(Zalsavex.Plugin.Core.Constants.DisconnectedProject, true, false);

                // Saving is recommended only when the last sync did not already save locally. For
                // example, SaveLocalAfter true leaves the flag unchanged.
                if (!saveLocalAfter && !documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus)
                {
                    documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus = true;
                }
            }

            // The editor is closed before graphics are rebuilt, so it does not refer to comment
            // graphics that were just invalidated.
            commentEditorIntegration.ForceCloseEditor();

            // After reload, rebuild comment graphics
            documentState.CommentGraphicsManager.InvalidateGraphics();
            documentState.CommentsManager.ReregisterAllGraphics();
        }

        /// <summary>
        /// Handles document synchronizing with central events.
        /// </summary>
        public void HandleSynchronizingWithCentral(Document document, SynchronizeWithCentralOptions? options)
        {
            if (document == null)
            {
                logger.LogWarning("Document is null, skipping handle synchronizing with central.");
                return;
            }

            var documentState = documentStateManager[document];
            // Stored here and read by HandleSynchronization and HandleReloadLatest, which run
            // later in the same sync. A null options value counts as "no local save".
            documentState.LatestSynchronizationOptions = options;
        }

        /// <summary>
        /// Handles document synchronization events.
        /// </summary>
        public void HandleSynchronization(Document document)
        {
            var documentState = documentStateManager[document];
            if (documentState.LatestSynchronizationOptions == null)
            {
                logger.LogWarning(
                    "Latest synchronization options are not set for document {DocumentTitle}",
                    documentState.Document.Title);
            }

            if ((documentState.LatestSynchronizationOptions?.SaveLocalAfter ?? false) &&
                documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus)
            {
                documentState.NoodleProjectViewModel.IsShowSaveRecommendedStatus = false;
            }

            // Cleared after use, so options from one sync never carry over to the next.
            documentState.LatestSynchronizationOptions = null;
        }

        /// <summary>
        /// Handles document view activated events.
        /// </summary>
        public void HandleViewActivated(Document document)
        {
            if (document == null)
            {
                logger.LogWarning("Document is null, skipping handle view activated.");
                return;
            }

            // The comment editor belongs to the previously active document, so it is closed before
            // the active state is switched.
            commentEditorIntegration.ForceCloseEditor();
            documentStateManager.SwitchActiveState(document);
            documentStateManager.Active?.CommentGraphicsManager.ValidateGraphics();
        }

        #endregion Document Event Handlers

        #region UI and Pane Management

        /// <summary>
        /// Validates the Zalsavex dockable pane state and syncs the ribbon toggle with it.
        /// </summary>
        /// <param name="zalsavexPaneId">The Zalsavex dockable pane identifier.</param>
        public void ValidateDockablePaneState(DockablePaneId zalsavexPaneId)
        {
            // Checks registration first, then existence. In both failure cases the ribbon toggle
            // and the messenger report the pane as hidden.
            if (!DockablePane.PaneIsRegistered(zalsavexPaneId))
            {
                logger.LogWarning("{MethodName}: Zalsavex dockable pane has not been registered.", nameof(ValidateDockablePaneState));
                ribbonPanel.UpdatePaneToggleState(false);
                Messenger.Send(new NoodlePanelVisibilityChangedMessage(false));

                return;
            }

            if (!DockablePane.PaneExists(zalsavexPaneId))
            {
                logger.LogDebug("{MethodName}: Zalsavex dockable pane is not yet created.", nameof(ValidateDockablePaneState));
                ribbonPanel.UpdatePaneToggleState(false);
                Messenger.Send(new NoodlePanelVisibilityChangedMessage(false));

                return;
            }

            var zalsavexDockablePane = new DockablePane(zalsavexPaneId);
            var isPanelVisible = zalsavexDockablePane.IsShown();
            ribbonPanel.UpdatePaneToggleState(isPanelVisible);
            Messenger.Send(new NoodlePanelVisibilityChangedMessage(isPanelVisible));
        }

        #endregion UI and Pane Management

        /// <summary>
        /// Activates state for the document that is active in Revit UI when UI events arrive before a document-created event.
        /// </summary>
        public void EnsureActiveDocumentStateInitialized()
        {
            // UI events can arrive before the document-created event. This creates or activates
            // the state for the UI-active document so the UI has one to work with.
            var document = RevitContext.ActiveDocument;

            if (document == null)
            {
                logger.LogDebug("{MethodName}: No active document available during UI app event subscription.", nameof(EnsureActiveDocumentStateInitialized));
                return;
            }

            try
            {
                if (documentStateManager.HasState(document))
                {
                    documentStateManager.SwitchActiveState(document);
                    return;
                }

                HandleDocument(document);
                logger.LogInformation("{MethodName}: Initialized document state for active document \"{DocumentTitle}\".", nameof(EnsureActiveDocumentStateInitialized), document.Title);
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so a failure here does not escape into the
                // UI event subscription.
                logger.LogCritical(ex, "{MethodName} exception for active document \"{DocumentTitle}\".", nameof(EnsureActiveDocumentStateInitialized), document.Title);
            }
        }

        private void ActivateZalsavexDocument(Document document)
        {
            // Stops when the switch fails or when no active state exists after it.
            if (!documentStateManager.SwitchActiveState(document) ||
                documentStateManager.Active is not { } documentState)
            {
                return;
            }

            // Check in case the stream was previously active but the user reopened a non-Zalsavex document
            if (documentState.HasStorageData && documentState.Project == null)
            {
                documentState.CommentsManager.RemoveCommentsFromDocument();
                documentState.ChangeProject(null, true, true);
            }

            logger.LogInformation("Project loaded - {Project}, asset {AssetId}.", documentState.Project, documentState.GeometryAsset.Id);
        }

        /// <summary>
        /// Activates only a document that already has a state. A UI document without one is left
        /// for HandleDocument to set up.
        /// </summary>
        private void SyncActiveToUIDocument()
        {
            var document = RevitContext.ActiveDocument;

            if (document == null)
            {
                documentStateManager.ActivateState(null);
                return;
            }

            if (!documentStateManager.HasState(document))
            {
                logger.LogDebug(
                    "UI-active document \"{DocumentTitle}\" has no Zalsavex streaming state yet.",
                    document.Title);
                return;
            }

            ActivateZalsavexDocument(document);
        }

        private static bool IsUIActiveDocument(Document document)
        {
            var uiDocument = RevitContext.ActiveDocument;
            // With no UI-active document, any document counts as active. This lets the first
            // document opened become the Zalsavex active document.
            return uiDocument == null || Equals(uiDocument, document);
        }
    }
}
