/*
 * Revit-side project panel view model that turns the panel's commands into actions on the active
 * document's state. It covers choosing a project, toggling streaming and publishing, publishing
 * sheets, opening and selecting comments, and naming assets. The constructor builds every command,
 * and most handlers read `documentStateManager.Active` when they run. Work that must touch the
 * Revit API goes through the external events or through `mainThreadDispatcher`, while modals are
 * started through `Task.Run` so the invoking command returns first. Two pending flags carry a
 * name-dialog request across an asset-list sync; `OnAssetsListReady` consumes them and
 * `OnAssetsListSyncFailed` discards them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Revit.UI
{
    internal class RevitNoodleProjectViewModel : NoodleProjectViewModel
    {
        /// <summary>
        /// Used by `WaitUntilViewIsValid`, which delays while the count is 0 through 10 and breaks
        /// once it passes 10. That gives at most 11 waits of 50 ms, about 550 ms, before giving up
        /// on a view whose zoom corners stay invalid.
        /// </summary>
        private const int WaitViewDelay = 50;
        private const int WaitViewAttempts = 10;

        private readonly MetadataManager metadataManager;
        private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
        private readonly ModalsHelper modalsHelper;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly DocumentStateManager documentStateManager;
        private readonly SheetPublishingService sheetPublishingService;
        private readonly MessageBoxFactory messageBoxFactory;

        /// <summary>
        /// Commands that need the Revit API raise one of these events rather than calling Revit
        /// directly from the panel.
        /// </summary>
        private readonly Edit3DViewExternalEvent edit3DViewEvent;
        private readonly EditSheetSetExternalEvent editSheetSetEvent;
        private readonly SelectCommentExternalEvent selectCommentEvent;
        private readonly PlaceCommentExternalEvent placeCommentEvent;
        private readonly DisconnectDocExternalEvent disconnectDocEvent;
        private readonly AsyncActionExternalEvent asyncActionExternalEvent;

        /// <summary>
        /// Set when New was used before the asset list was ready; consumed when OnAssetsListReady runs.
        /// </summary>
        private bool pendingGeometryNameModal;
        /// <summary>
        /// Same role as `pendingGeometryNameModal`, but for the sheet-set asset's name dialog.
        /// </summary>
        private bool pendingSheetNameModal;

        [SuppressMessage("csharpsquid", "S1172: Unused method parameters should be removed", Justification = "DI")]
        public RevitNoodleProjectViewModel(
            NoodleViewModel noodleViewModel,
            IStreamProgressReporter streamProgressReporter,
            IUserSettingsSyncManager userSettingsManager,
            ITransport transport,
            IProjectAssetsService projectAssetsService,
            IProjectsService projectsService,
            IBackendNotificationService notifications,
            MetadataManager metadataManager,
            IOptionsMonitor<CorePluginOptions> optionsMonitor,
            ModalsHelper modalsHelper,
            IMainThreadDispatcher mainThreadDispatcher,
            DocumentStateManager documentStateManager,
            SheetPublishingService sheetPublishingService,
            MessageBoxFactory messageBoxFactory,
            ISyncRequestsDispatcher syncModel,
            ILogger<RevitNoodleProjectViewModel> logger)
            : base(
                noodleViewModel,
                streamProgressReporter,
                userSettingsManager,
                transport,
                projectAssetsService,
                projectsService,
                notifications,
                optionsMonitor,
                syncModel,
                logger)
        {
            this.metadataManager = metadataManager;
            this.optionsMonitor = optionsMonitor;
            // Only `modalsHelper` is null-checked here; the other dependencies are stored as
            // passed.
            this.modalsHelper = modalsHelper.ThrowIfNull();
            this.mainThreadDispatcher = mainThreadDispatcher;
            this.documentStateManager = documentStateManager;
            this.sheetPublishingService = sheetPublishingService;
            this.messageBoxFactory = messageBoxFactory;

            edit3DViewEvent = new Edit3DViewExternalEvent(documentStateManager);
            editSheetSetEvent = new EditSheetSetExternalEvent();
            selectCommentEvent = new SelectCommentExternalEvent();
            placeCommentEvent = new PlaceCommentExternalEvent();
            disconnectDocEvent = new DisconnectDocExternalEvent();
            asyncActionExternalEvent = new AsyncActionExternalEvent();

            // CanExecute rejects a null parameter, and the handler checks for null again before
            // using it.
            ChangeProjectCommand = new RelayCommand<ChangeProjectCommandParameter>(
                ChangeProjectCommandHandler,
                p => p is not null);

            ChangeStreamingCommand = new RelayCommand<bool>(
                ChangeStreamingEnabled);

            ChangePublishingCommand = new RelayCommand<bool>(
                ChangePublishingEnabled);

            // The task is discarded, so the command returns before any of the sheet checks or the
            // publishing wait finish.
            ChangePublishingSheetsCommand = new RelayCommand<bool>(
                publishingSheets => _ = SetPublishingSheetsAsync(publishingSheets));

            EditRevit3dViewCommand = new RelayCommand(
                () => edit3DViewEvent.Raise());

            EditRevitSheetSetCommand = new RelayCommand(
                EditRevitSheetSet);

            DisconnectProjectCommand = new RelayCommand(
                () => disconnectDocEvent.Raise());

            // `RaiseIfNotPending` and the `IsPending` CanExecute together keep a second placement
            // from starting while one is still waiting.
            PlaceCommentCommand = new RelayCommand(
                () => placeCommentEvent.RaiseIfNotPending(),
                () => !placeCommentEvent.IsPending);

            // Selection is only enabled while comments are shown on views in the shared
            // `noodleViewModel`.
            SelectCommentCommand = new AsyncRelayCommand<DomainComment>(
                SelectComment,
                c => noodleViewModel.ShowCommentsOnViews && c is not null);

            // A tuple whose Guid is `Guid.Empty` is rejected before it reaches the comments
            // manager.
            SetCommentStatusCommand = new RelayCommand<(Guid, DomainCommentStatus)>(
                p => documentStateManager.Active.CommentsManager.RequestSetStatus(p.Item1, p.Item2),
                p => p.Item1 != Guid.Empty);

            DeleteCommentCommand = new RelayCommand<Guid>(
                id => documentStateManager.Active.CommentsManager.RequestDeleteComment(id),
                id => id != Guid.Empty);

            CancelCommand = new RelayCommand(
                CancelOperationCommand);

            // A null parameter is treated as true, so the name dialog is skipped unless false is
            // passed explicitly.
            PublishNewGeometryAssetCommand = new RelayCommand<bool?>(
                s => PublishNew3DAssetOperationCommand(s ?? true));

            PublishNewSheetAssetCommand = new RelayCommand<bool?>(
                s => PublishNewSheetAssetOperationCommand(s ?? true));

            // Routed through `InvokeAsNewEvent` so the modal dialog opens on the main thread after
            // this command has returned.
            Edit3dAssetNameCommand = new RelayCommand(() =>
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: false)));

            EditSheetSetAssetNameCommand = new RelayCommand(() =>
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: true)));

            ChangeActive3dView = new RelayCommand<string>(
                id => documentStateManager.Active.SetActiveView3dByElementId(id));

            ChangeActiveSheetSet = new RelayCommand<string>(
                id => documentStateManager.Active.SetActiveSheetSetByElementId(id));

            ShowLegacySheetSetLearnMoreCommand = new RelayCommand(
                ShowLegacySheetSetLearnMore);
        }

        #region Overrides of NoodleProjectViewModel

        /// <summary>
        /// Does nothing when there is no active document or its project is already disconnected;
        /// otherwise it clears the project by passing null.
        /// </summary>
        protected override void DisconnectStreamingProject()
        {
            var state = documentStateManager.Active;
            if (state is null || state.Project.IsDisconnected())
            {
                return;
            }

            state.ChangeProject(null);
        }
        #endregion

        private void InvokeAsNewEvent(Action action)
        {
            // `Task.Run` detaches the call from the current command, and the dispatcher then runs
            // the action on the main thread. The caller never waits for it and never sees its
            // exceptions.
            _ = Task.Run(() => mainThreadDispatcher.Invoke(action));
        }

        private void ActivateView(UIDocument uiDocument, Autodesk.Revit.DB.View view)
        {
            try
            {
                // Setting `ActiveView` can throw from inside Revit; the error is logged and
                // swallowed so comment selection still continues afterwards.
                uiDocument.ActiveView = view;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to activate view.");
            }
        }

        private static async Task WaitUntilViewIsValid(UIView uiView)
        {
            var count = 0;
            while (uiView.HasInvalidZoomCorners())
            {
                if (count > WaitViewAttempts)
                {
                    break;
                }

                await Task.Delay(WaitViewDelay);
                count++;
            }
        }

        /// <summary>
        /// A disconnected choice either raises the Revit-side disconnect event, when the option
        /// allows it, or assigns the shared `DisconnectedProject` constant. Any other project is
        /// first resolved through the base class's project list.
        /// </summary>
        private void ChangeProjectCommandHandler(ChangeProjectCommandParameter p)
        {
            if (p is null)
            {
                return;
            }
            
            if (p.Project.IsDisconnected())
            {
                if (optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument)
                {
                    // Returns right away, so `ChangeProject` is not called on this path.
                    disconnectDocEvent.Raise();
                    return;
                }

                documentStateManager.Active?.ChangeProject(Core.Constants.DisconnectedProject);
            }
            else
            {
                var project = ResolveProjectFromList(p.Project);
                documentStateManager.Active?.ChangeProject(project);
            }
        }

        /// <summary>
        /// Stopping streaming moves the panel from "streaming" back to "share", while stopping
        /// publishing leaves the panel unchanged.
        /// </summary>
        private void ChangeStreamingEnabled(bool enabled)
        {
            ChangeOperationEnabled(
                enabled,
                resetPanelOnStop: true,
                ds =>
                {
                    ds.StreamEnabled = enabled;
                });
        }

        private void ChangePublishingEnabled(bool enabled)
        {
            ChangeOperationEnabled(
                enabled,
                resetPanelOnStop: false,
                ds =>
                {
                    ds.PublishEnabled = enabled;
                });
        }

        private void ShowLegacySheetSetLearnMore()
        {
            // The name is read now, before the deferred callback runs. The callback is queued on
            // the calling thread's dispatcher at Loaded priority.
            var sheetSetName = SheetSetAsset.Name ?? string.Empty;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                modalsHelper.ShowLegacySheetSetSelected(sheetSetName);
            }));
        }

        /// <summary>
        /// The checks run in order, and the first one that fails resets PublishingSheets to false
        /// and stops. They are: publish readiness, print availability for in-session sheet sets, at
        /// least one selected view, and, when IsZalsavex2 is set, at least one ViewSheet among the
        /// ordered views. View checks run on the main thread through the dispatcher.
        /// </summary>
        private async Task SetPublishingSheetsAsync(bool publishingSheets)
        {
            // When `publishingSheets` is false none of the checks below apply, and execution goes
            // straight to turning publishing off.
            if (publishingSheets && !EnsureSheetPublishReady())
            {
                PublishingSheets = false;
                return;
            }

            var state = documentStateManager.Active;
            if (publishingSheets &&
                state is not null &&
                state.SheetSetManager.IsInSessionSheetSet &&
                !state.SheetSetManager.TryEnsurePrintAvailable())
            {
                PublishingSheets = false;
                _ = Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
                return;
            }

            if (publishingSheets && state is not null && !mainThreadDispatcher.Invoke(() => state.SheetSetManager.HasSelectedViews()))
            {
                PublishingSheets = false;
                _ = Task.Run(() => modalsHelper.ShowEmptySheetSetNotAllowed());
                return;
            }

            if (publishingSheets && optionsMonitor.CurrentValue.IsZalsavex2 &&
                state is not null &&
                !mainThreadDispatcher.Invoke(() => state.SheetSetManager.GetOrderedViewList().Any(view => view is Autodesk.Revit.DB.ViewSheet)))
            {
                PublishingSheets = false;
                _ = Task.Run(() => modalsHelper.ShowEmptySheetSetNotAllowed());
                return;
            }

            // Reached only after every check has passed, or when publishing is being turned off.
            PublishingSheets = publishingSheets;
            
            // The asset id is logged only when a sheet-set asset has been assigned, meaning its
            // `ObjectId` is not `Guid.Empty`.
            if (SheetSetAsset.ObjectId != Guid.Empty)
            {
                logger.LogInformation("Sheet publishing changed - {PublishingSheets}. Project {Project}, asset {AssetId}.", publishingSheets, Project, SheetSetAsset.ObjectId);
            }
            else
            {
                logger.LogInformation("Sheet publishing changed - {PublishingSheets}. Project {Project}.", publishingSheets, Project);
            }

            if (publishingSheets)
            {
                var progressReporter = state.ProgressReporter;
                // Progress is reported and the panel is switched before the metadata wait, so the
                // streaming view is already showing while it waits.
                progressReporter.ReportStartingStreaming(ConversionType.Sheets);

                SetActivePanel("streaming");

                // Sheets are published only if the metadata manager reports completion. On
                // failure, an Error result and a stream-finished event are both reported so the
                // progress UI can close.
                if (await metadataManager.WaitForCompletionAsync())
                {
                    sheetPublishingService.PublishSheets(state);
                }
                else
                {
                    progressReporter.ReportPublishingFinished(ConversionType.Sheets, ConversionStatus.Error);
                    progressReporter.ReportStreamFinished(ConversionType.Sheets);
                }
            }
            else
            {
                // Return to first panel (share)
                if (string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
                {
                    SetActivePanel("share");
                }

                // Cancel all publish sheets tasks
                state!.SheetSetCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Enabling checks geometry-publish readiness, then refuses family documents with a
        /// warning, then runs `setEnabled` on a background task. Disabling runs `setEnabled`
        /// synchronously and may first move the panel back to "share". Both callers here leave
        /// `checkFamilyDocument` at its default of true.
        /// </summary>
        private void ChangeOperationEnabled(
            bool enabled,
            bool resetPanelOnStop,
            Action<DocumentState> setEnabled,
            bool checkFamilyDocument = true)
        {
            var documentState = documentStateManager.Active!;

            if (enabled)
            {
                if (!EnsureGeometryPublishReady())
                {
                    return;
                }

                if (checkFamilyDocument &&
                    documentState.Document.IsFamilyDocument)
                {
                    // In a family document the flag is never set; the user only sees the warning
                    // dialog.
                    _ = Task.Run(() => modalsHelper.ShowOk(
                        UIStrings.WarningDialogTitle,
                        UIStrings.UserMessage_FamilyDocumentIsNotSupported));
                }
                else
                {
                    _ = Task.Run(() => setEnabled(documentState));
                }
            }
            else
            {
                if (resetPanelOnStop &&
                    string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
                {
                    SetActivePanel("share");
                }

                setEnabled(documentState);
            }
        }

        /// <summary>
        /// If print is unavailable, the help flag is not set and the edit event is not raised. When
        /// there is no active document the print check is skipped and the edit still proceeds.
        /// </summary>
        private void EditRevitSheetSet()
        {
            var state = documentStateManager.Active;
            if (state is not null && !state.SheetSetManager.TryEnsurePrintAvailable())
            {
                _ = Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
                return;
            }

            // The help flag is set before the event is raised, so it is already true when the
            // sheet-set editing begins.
            ShowEditViewSheetSetsHelp = true;
            editSheetSetEvent.Raise();
        }

        /// <summary>
        /// Looks up the stored Revit comment by id and prepares the comment editor. It cancels any
        /// running Revit operation and activates a target view inside an external event. It then
        /// waits for that view to settle before raising the selection event.
        /// </summary>
        private async Task SelectComment(DomainComment? comment)
        {
            if (comment is not null &&
                documentStateManager.Active.CommentsManager.TryGetComment(comment.ObjectId, out var revitComment))
            {
                PluginFacade.GetService<IRevitCommentEditorIntegration>().PrepareOpenFromNoodle();
                CancelOperationCommand();

                // Read before entering the external event; the lambda only reads this captured
                // view.
                Autodesk.Revit.DB.View? almetiaView = documentStateManager.Active.PublishViewManager.PublishingView;
                UIView? uiView = null;

                await asyncActionExternalEvent.RaiseAsync(() =>
                {
                    Autodesk.Revit.DB.View? viewToNavigate;

                    // A comment without an owner view goes to the publishing view when the current
                    // Revit view is not 3D and a publishing view exists. Otherwise the owner view
                    // is used, and if that is null no view is activated.
                    if (revitComment!.OwnerView is null &&
                        Integration.RevitContext.UiApplication.ActiveUIDocument.ActiveView.IsNot3D() &&
                        almetiaView is not null)
                    {
                        viewToNavigate = almetiaView;
                    }
                    else
                    {
                        viewToNavigate = revitComment.OwnerView;
                    }

                    if (viewToNavigate is not null &&
                        viewToNavigate.IsValidObject)
                    {
                        // The `UIDocument` is disposed when the block ends, after the view has
                        // been activated and its `UIView` fetched.
                        using var uiDocument = new UIDocument(viewToNavigate.Document);
                        ActivateView(uiDocument, viewToNavigate);

                        uiView = viewToNavigate.GetUIView();
                    }
                }, System.Threading.CancellationToken.None);

                // `uiView` is assigned inside the external event, so it is only known after
                // `RaiseAsync` completes; without a navigated view the wait is skipped.
                if (uiView is not null)
                {
                    await WaitUntilViewIsValid(uiView);
                }

                // Raised after navigation and the zoom wait, so selection happens in the view that
                // was just activated.
                selectCommentEvent.Raise(revitComment);
            }
            else
            {
                if (comment is not null)
                {
                    // A null comment is not logged; only a non-null comment whose id matches no
                    // stored comment is reported.
                    logger.LogError("Comment id {Id} is not associated with any stored comment.", comment.ObjectId);
                }
            }
        }
        
        /// <summary>
        /// Sends two Escape keystrokes to end a running Revit command, except while
        /// `PluginFacade.ProcessSelection` is set.
        /// </summary>
        private static void CancelOperationCommand()
        {
            if (!PluginFacade.ProcessSelection)
            {
                KeySender.DoubleEscape();
            }
        }

        private void PublishNew3DAssetOperationCommand(bool noModal = true)
        {
            // A new draft is always applied, even when no naming dialog follows.
            documentStateManager.Active.GeometrySelection.Apply(
                AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserNewDraft));

            if (noModal)
            {
                return;
            }

            // While the asset list is syncing, the dialog is only recorded as pending and is
            // opened later by `OnAssetsListReady`.
            if (IsAssetsListSyncing)
            {
                pendingGeometryNameModal = true;
            }
            else
            {
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: false));
            }
        }

        private void PublishNewSheetAssetOperationCommand(bool noModal = true)
        {
            // Same flow as the geometry version, applied to the sheet selection and its pending
            // flag.
            documentStateManager.Active.SheetSelection.Apply(
                AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserNewDraft));

            if (noModal)
            {
                return;
            }

            if (IsAssetsListSyncing)
            {
                pendingSheetNameModal = true;
            }
            else
            {
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: true));
            }
        }

        /// <summary>
        /// Each flag is cleared before its dialog is queued, so a repeated ready callback does not
        /// open the same dialog twice. If both are pending, both dialogs are queued, geometry
        /// first.
        /// </summary>
        protected override void OnAssetsListReady()
        {
            if (pendingGeometryNameModal)
            {
                pendingGeometryNameModal = false;
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: false));
            }

            if (pendingSheetNameModal)
            {
                pendingSheetNameModal = false;
                InvokeAsNewEvent(() => EditAssetName(isSheetSet: true));
            }
        }

        /// <summary>
        /// A failed sync drops any pending name dialog without showing it.
        /// </summary>
        protected override void OnAssetsListSyncFailed()
        {
            pendingGeometryNameModal = false;
            pendingSheetNameModal = false;
        }

        /// <summary>
        /// Opens the rename dialog on the current geometry or sheet-set asset and applies a
        /// `UserRenamed` intent to the matching selection. The intent keeps the asset's id and
        /// document id and replaces only its name.
        /// </summary>
        private void EditAssetName(bool isSheetSet)
        {
            var state = documentStateManager.Active;
            var currentSelection = isSheetSet ? state.SheetSetAsset : state.GeometryAsset;

            var modalWindow = messageBoxFactory.EditAssetNameDialog(currentSelection.Name, GetEditNameDialogTitle(isSheetSet));

            // Cancelling, an unexpected DataContext, or blank input all leave the selection
            // unchanged. For example, an input of "   " fails `IsNullOrWhiteSpace`, so nothing is
            // applied.
            if (modalWindow.ShowDialog() != true ||
                modalWindow.DataContext is not MessageBoxViewModel vm ||
                string.IsNullOrWhiteSpace(vm.InputValue))
            {
                return;
            }

            var intent = new AssetSelectionIntent(
                AssetSelectionChangeReason.UserRenamed,
                currentSelection.Id,
                vm.InputValue,
                currentSelection.DocumentId);

            if (isSheetSet)
            {
                state.SheetSelection.Apply(intent);
            }
            else
            {
                state.GeometrySelection.Apply(intent);
            }
        }
    }
}
