/*
 * Revit-side project panel view model. It binds the panel's commands to the active DocumentState
 * from DocumentStateManager, to Revit external events, and to modal dialogs. The streaming,
 * publishing and sheet-publishing toggles check readiness before they change DocumentState flags.
 * Turning sheet publishing on waits for MetadataManager before it hands the state to
 * SheetPublishingService. An asset-name modal requested while the asset list is syncing is parked
 * in one of two flags: OnAssetsListReady opens it and OnAssetsListSyncFailed drops it. Blocking
 * modals are shown from worker threads or a later dispatch, so the handler that asked for them
 * returns first.
 */
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalsavex.AccountManagement.Common.Models;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zalsavex.Plugin.Revit.UI;

internal class RevitNoodleProjectViewModel : NoodleProjectViewModel
{
    /// <summary>
    /// Together with WaitViewAttempts, this caps WaitUntilViewIsValid at 10 delays of 50 ms, about
    /// 500 ms in all.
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
    private readonly Edit3DViewExternalEvent edit3DViewEvent;
    private readonly EditSheetSetExternalEvent editSheetSetEvent;
    private readonly SelectCommentExternalEvent selectCommentEvent;
    private readonly PlaceCommentExternalEvent placeCommentEvent;
    private readonly DisconnectDocExternalEvent disconnectDocEvent;
    private readonly AsyncActionExternalEvent asyncActionExternalEvent;
    /// <summary>
    /// Set when a name modal is requested during an asset-list sync. It is cleared either when the
    /// modal is finally opened or when the sync fails.
    /// </summary>
    private bool pendingGeometryNameModal;
    private bool pendingSheetNameModal;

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
        ISyncRequestsDispatcher? syncModel,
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
        // Of the injected services, only modalsHelper is null-checked in this constructor.
        this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
        this.mainThreadDispatcher = mainThreadDispatcher;
        this.documentStateManager = documentStateManager;
        this.sheetPublishingService = sheetPublishingService;
        this.messageBoxFactory = messageBoxFactory;

        // Create external event handlers
        this.edit3DViewEvent = new Edit3DViewExternalEvent(documentStateManager);
        this.editSheetSetEvent = new EditSheetSetExternalEvent();
        this.selectCommentEvent = new SelectCommentExternalEvent();
        this.placeCommentEvent = new PlaceCommentExternalEvent();
        this.disconnectDocEvent = new DisconnectDocExternalEvent();
        this.asyncActionExternalEvent = new AsyncActionExternalEvent();

        // Bind commands
        ChangeProjectCommand = new RelayCommand<ChangeProjectCommandParameter>(
            ChangeProjectCommandHandler,
            p => p != null);

        ChangeStreamingCommand = new RelayCommand<bool>(
            ChangeStreamingEnabled);

        ChangePublishingCommand = new RelayCommand<bool>(
            ChangePublishingEnabled);

        // The returned task is discarded, so the command returns before the readiness checks,
        // modals and metadata wait inside SetPublishingSheetsAsync have finished.
        ChangePublishingSheetsCommand = new RelayCommand<bool>(
            publishing => { _ = SetPublishingSheetsAsync(publishing); });

        EditRevit3dViewCommand = new RelayCommand(
            () => edit3DViewEvent.Raise());

        EditRevitSheetSetCommand = new RelayCommand(
            EditRevitSheetSet);
        DisconnectProjectCommand = new RelayCommand(
			() => disconnectDocEvent.Raise());

        // RaiseIfNotPending and the IsPending can-execute together stop a second placement request
        // while one is still queued.
        PlaceCommentCommand = new RelayCommand(
            () => placeCommentEvent.RaiseIfNotPending(),
            () => !placeCommentEvent.IsPending);

        // Disabled whenever comments are hidden on views, so no view switching happens in that
        // mode.
        SelectCommentCommand = new AsyncRelayCommand<DomainComment>(
            SelectComment,
            c => noodleViewModel.ShowCommentsOnViews && c != null);

        // An empty Guid disables the command, so a tuple with no comment id never reaches the
        // comments manager.
        SetCommentStatusCommand =
            new RelayCommand<(Guid id, DomainCommentStatus status)>(
                p => documentStateManager.Active.CommentsManager.RequestSetStatus(p.id, p.status),
                p => p.id != Guid.Empty);

        DeleteCommentCommand = new RelayCommand<Guid>(
            id => documentStateManager.Active.CommentsManager.RequestDeleteComment(id),
            id => id != Guid.Empty);

        CancelCommand = new RelayCommand(CancelOperationCommand);

        // A null parameter counts as true, so the command only mints a draft unless the binding
        // passes false.
        PublishNewGeometryAssetCommand = new RelayCommand<bool?>(s =>
        {
            PublishNew3DAssetOperationCommand(s ?? true);
        });

        PublishNewSheetAssetCommand = new RelayCommand<bool?>(s =>
        {
            PublishNewSheetAssetOperationCommand(s ?? true);
        });

        Edit3dAssetNameCommand = new RelayCommand(() =>
        {
            InvokeAsNewEvent(() => EditAssetName(false));
        });

        EditSheetSetAssetNameCommand = new RelayCommand(() =>
        {
            InvokeAsNewEvent(() => EditAssetName(true));
        });

        ChangeActive3dView = new RelayCommand<string>(
            id => documentStateManager.Active.SetActiveView3dByElementId(id!));

        ChangeActiveSheetSet = new RelayCommand<string>(
            id => documentStateManager.Active.SetActiveSheetSetByElementId(id!));

        ShowLegacySheetSetLearnMoreCommand = new RelayCommand(ShowLegacySheetSetLearnMore);
    }

    /// <summary>
    /// Does nothing when there is no active document or its project is already disconnected.
    /// Otherwise it clears the project with both flags false.
    /// </summary>
    protected override void DisconnectStreamingProject()
    {
        DocumentState? ds = documentStateManager.Active;

        if (ds == null || ds.Project.IsDisconnected())
        {
            return;
        }

        ds.ChangeProject(null, false, false);
    }

    /// <summary>
    /// Hops to a pool thread and then dispatches back to the main thread. The current handler
    /// returns first, and the action runs in its own later dispatch.
    /// </summary>
    private void InvokeAsNewEvent(Action action)
    {
        Task.Run(() =>
        {
            mainThreadDispatcher.Invoke(action);
        });
    }

    /// <summary>
    /// A failure here is logged and swallowed, so SelectComment still goes on to wait for the view
    /// and raise the selection event.
    /// </summary>
    private void ActivateView(UIDocument uiDocument, View view)
    {
        try
        {
            uiDocument.ActiveView = view;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to activate view.");
        }
    }

    /// <summary>
    /// Stops as soon as the view's zoom corners are valid. If they never become valid, it gives up
    /// after 10 attempts (about 500 ms) without signalling anything.
    /// </summary>
    private static async Task WaitUntilViewIsValid(UIView uiView)
    {
        for (var i = 0; uiView.HasInvalidZoomCorners() && i < WaitViewAttempts; i++)
        {
            await Task.Delay(WaitViewDelay);
        }
    }

    private void ChangeProjectCommandHandler(ChangeProjectCommandParameter? p)
    {
        if (p == null)
        {
            return;
        }

        if (p.Project.IsDisconnected())
        {
            // With the option on, choosing the disconnected entry detaches the whole document
            // through the external event. With it off, only the active state's project is set to
            // the disconnected placeholder.
            if (optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument)
            {
                disconnectDocEvent.Raise();
            }
            else
            {
                documentStateManager.Active?.ChangeProject(
                    Constants.DisconnectedProject, false, false);
            }
            return;
        }

        // The state receives the project returned by ResolveProjectFromList, not the parameter's
        // own object, and the third flag is true only on this path.
        DomainProject? listProject = ResolveProjectFromList(p.Project);
        documentStateManager.Active?.ChangeProject(listProject, false, true);
    }

    /// <summary>
    /// Streaming passes true for resetPanelOnStop, so stopping it moves the UI off the streaming
    /// panel. Publishing passes false and leaves the panel as it is.
    /// </summary>
    private void ChangeStreamingEnabled(bool enabled)
    {
        ChangeOperationEnabled(
            enabled,
            true,
            ds => ds.StreamEnabled = enabled);
    }

    private void ChangePublishingEnabled(bool enabled)
    {
        ChangeOperationEnabled(
            enabled,
            false,
            ds => ds.PublishEnabled = enabled);
    }

    private void ShowLegacySheetSetLearnMore()
    {
        // A null sheet set name becomes an empty string before it is captured for the dialog.
        var sheetSetName = SheetSetAsset.Name ?? string.Empty;

        // Dispatch, not Invoke: ShowLegacySheetSetSelected blocks on a
        // modal until the user dismisses the dialog.
        Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            (Action)(() => modalsHelper.ShowLegacySheetSetSelected(sheetSetName)));
    }

    /// <summary>
    /// Turning on must pass up to four gates in order: sheet readiness, print service availability
    /// for in-session sheet sets, at least one selected view, and at least one ViewSheet when the
    /// Zalsavex 2 option is on. Each failed gate resets PublishingSheets to false and returns; all
    /// but the first also show a modal. Turning off skips every gate.
    /// </summary>
    private async Task SetPublishingSheetsAsync(bool publishingSheets)
    {
        if (publishingSheets && !EnsureSheetPublishReady())
        {
            PublishingSheets = false;
            return;
        }

        var state = documentStateManager.Active;

        if (publishingSheets
            && state != null
            && state.SheetSetManager.IsInSessionSheetSet
            && !state.SheetSetManager.TryEnsurePrintAvailable())
        {
            PublishingSheets = false;
            // Run off this thread: the modal blocks until dismissed.
            Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
            return;
        }

        // Empty sheet set: no sheets can be published from it, so reject
        // the toggle-on before it lands.
        if (publishingSheets
            && state != null
            && !mainThreadDispatcher.Invoke(
                () => state.SheetSetManager.HasSelectedViews()))
        {
            PublishingSheets = false;
            Task.Run(() => modalsHelper.ShowEmptySheetSetNotAllowed());
            return;
        }

        // With the Zalsavex 2 option on, also reject the toggle-on when the
        // ordered view list holds no sheets.
        if (publishingSheets
            && optionsMonitor.CurrentValue.IsZalsavex2
            && state != null
            && !mainThreadDispatcher.Invoke(() =>
                state.SheetSetManager.GetOrderedViewList()
                    .Any(view => view is ViewSheet)))
        {
            PublishingSheets = false;
            Task.Run(() => modalsHelper.ShowEmptySheetSetNotAllowed());
            return;
        }

        // The property only takes the requested value once every gate has passed.
        PublishingSheets = publishingSheets;

        // The asset id is logged only when the sheet set asset already has one; a fresh draft is
        // logged with just the project.
        if (SheetSetAsset.ObjectId != Guid.Empty)
        {
            logger.LogInformation(
                "Sheet publishing changed - {PublishingSheets}. Project {Project}, asset {AssetId}.",
                publishingSheets,
                Project,
                SheetSetAsset.ObjectId);
        }
        else
        {
            logger.LogInformation(
                "Sheet publishing changed - {PublishingSheets}. Project {Project}.",
                publishingSheets,
                Project);
        }

        if (publishingSheets)
        {
            IStreamProgressReporter progressReporter = state!.ProgressReporter;

            progressReporter.ReportStartingStreaming(
                ConversionType.Sheet);

            SetActivePanel("streaming");

            // If waiting for the metadata returns false, nothing is published. The reporter gets
            // an error result and a finished signal, so the progress run started above still ends.
            if (await metadataManager.WaitForCompletionAsync())
            {
                sheetPublishingService.PublishSheets(
                    state!,
                    null);
            }
            else
            {
                progressReporter.ReportPublishingFinished(
                    ConversionType.Sheet,
                    ConversionStatus.Error);

                progressReporter.ReportStreamFinished(
                    ConversionType.Sheet);
            }
        }
        else
        {
            // The panel returns to "share" only if "streaming" is showing, compared
            // case-insensitively; any other panel stays.
            if (string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
            {
                SetActivePanel("share");
            }
            // Cancels the sheet set's token source so that sheet publishing work listening to it
            // can stop.
            state!.SheetSetCancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// When enabling, the method checks geometry readiness, refuses family documents with a
    /// warning, and otherwise runs the setter on a pool thread. When disabling, it runs the setter
    /// synchronously with no checks. Both callers rely on checkFamilyDocument defaulting to true.
    /// </summary>
    private void ChangeOperationEnabled(
        bool enabled,
        bool resetPanelOnStop,
        Action<DocumentState> setEnabled,
        bool checkFamilyDocument = true)
    {
        DocumentState documentState = documentStateManager.Active;

        if (enabled)
        {
            if (!EnsureGeometryPublishReady())
            {
                return;
            }

            if (checkFamilyDocument && documentState.Document.IsFamilyDocument)
            {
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
            if (resetPanelOnStop && string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
            {
                SetActivePanel("share");
            }
            setEnabled(documentState);
        }
    }

    private void EditRevitSheetSet()
    {
        // The print availability check only runs when there is an active state; with none, the
        // editor event is raised directly.
        DocumentState? state = documentStateManager.Active;

        if (state != null && !state.SheetSetManager.TryEnsurePrintAvailable())
        {
            Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
            return;
        }

        // The help flag is set before the event is raised, so it is already true when the sheet
        // set editor runs.
        ShowEditViewSheetSetsHelp = true;
        editSheetSetEvent.Raise();
    }

    /// <summary>
    /// Returns silently for a null comment and logs an unknown id. Otherwise it prepares the
    /// comment editor, cancels any running Revit operation and, inside an external event, picks a
    /// view. A comment whose owner view isn't active opens that view. A comment with no owner view
    /// opens the publishing 3D view, but only when the active view isn't 3D. After switching, it
    /// waits for the view to settle and then raises the selection event.
    /// </summary>
    private async Task SelectComment(DomainComment comment)
    {
        if (comment == null ||
            !documentStateManager.Active.CommentsManager.TryGetComment(
            comment.ObjectId, out RevitComment? revitComment))
        {
            if (comment != null)
            {
                logger.LogError("Comment id {Id} is not associated with any stored comment.", comment.ObjectId);
            }

            return;
        }

        PluginFacade.GetService<IRevitCommentEditorIntegration>().PrepareOpenFromNoodle();

        CancelOperationCommand();
        // Read before the external event runs, so the lambda uses the publishing view as it was
        // when the comment was chosen.
        View3D almetiaView = documentStateManager.Active.PublishViewManager.PublishingView;
        UIView? uiView = null;

        await asyncActionExternalEvent.RaiseAsync(() =>
        {
            View? view = null;

            if (revitComment.OwnerView != null &&
                revitComment.OwnerView != RevitContext.UiApplication.ActiveUIDocument.ActiveView)
            {
                view = revitComment.OwnerView;
            }
            else if (revitComment.OwnerView == null &&
                     RevitContext.UiApplication.ActiveUIDocument.ActiveView.IsNot3D() &&
                     almetiaView != null)
            {
                view = almetiaView;
            }

            if (view != null && view.IsValidObject)
            {
                // The UIDocument wrapper is disposed when this block ends, after the view is
                // activated and its UIView is taken.
                using var uiDocument = new UIDocument(view.Document);
                ActivateView(uiDocument, view);
                uiView = view.GetUIView();
            }
        });

        // uiView stays null when no switch was needed or the view was invalid; in that case the
        // selection is raised without waiting.
        if (uiView != null)
        {
            await WaitUntilViewIsValid(uiView);
        }

        selectCommentEvent.Raise(revitComment);
    }

    private static void CancelOperationCommand()
    {
        // Two Escape presses are sent only while PluginFacade.ProcessSelection is false.
        if (!PluginFacade.ProcessSelection)
        {
            KeySender.DoubleEscape();
        }
    }

    /// <summary>
    /// A new draft is always applied. The name modal follows only when noModal is false, and it is
    /// deferred while the asset list is syncing.
    /// </summary>
    private void PublishNew3DAssetOperationCommand(bool noModal = true)
    {
        // Mint a new draft in the geometry selection.
        documentStateManager.Active.GeometrySelection.Apply(
            AssetSelectionIntent.NewDraft(
                reason: AssetSelectionChangeReason.UserDraft));

        if (noModal)
        {
            return;
        }

        // While the asset list is still syncing, defer the name modal;
        // it opens when the sync completes.
        if (IsAssetsListSyncing)
        {
            pendingGeometryNameModal = true;
            return;
        }

        // And ask for asset name using the full modal
        InvokeAsNewEvent(() => EditAssetName(false));
    }

    private void PublishNewSheetAssetOperationCommand(bool noModal = true)
    {
        // See matching comment in PublishNew3DAssetOperationCommand.
        documentStateManager.Active.SheetSelection.Apply(
            AssetSelectionIntent.NewDraft(
                reason: AssetSelectionChangeReason.UserDraft));

        if (noModal)
        {
            return;
        }

        if (IsAssetsListSyncing)
        {
            pendingSheetNameModal = true;
            return;
        }

        InvokeAsNewEvent(() => EditAssetName(true));
    }

    // Flushes "publish new asset" name modal requests that arrived while
    // the list was syncing.
    protected override void OnAssetsListReady()
    {
        if (pendingGeometryNameModal)
        {
            pendingGeometryNameModal = false;
            InvokeAsNewEvent(() => EditAssetName(false));
        }

        if (pendingSheetNameModal)
        {
            pendingSheetNameModal = false;
            InvokeAsNewEvent(() => EditAssetName(true));
        }
    }

    // The sync failed, so deferred name modal requests are cancelled;
    // the user can request the modal again.
    protected override void OnAssetsListSyncFailed()
    {
        pendingGeometryNameModal = false;
        pendingSheetNameModal = false;
    }

    /// <summary>
    /// Opens a dialog prefilled with the current name of the sheet set or geometry selection. A
    /// cancelled dialog, a different data context, or blank or whitespace input leaves the
    /// selection unchanged. Otherwise it applies an AssetNameChanged intent that keeps the
    /// selection's asset and document ids.
    /// </summary>
    private void EditAssetName(bool isSheetSet)
    {
        DocumentState documentState = documentStateManager.Active;

        AssetSelectionSnapshot selection = isSheetSet
                ? documentState.SheetSetAsset
                : documentState.GeometryAsset;

        MessageBox msgBox = messageBoxFactory.EditAssetNameDialog(
            selection.Name,
            GetEditNameDialogTitle(isSheetSet));

        if (msgBox.ShowDialog() != true || msgBox.DataContext is not MessageBoxViewModel vm || string.IsNullOrWhiteSpace(vm.InputValue))
        {
            return;
        }

        var intent = new AssetSelectionIntent(
            Reason: AssetSelectionChangeReason.AssetNameChanged,
            SelectedAssetId: selection.Id,
            SelectedName: vm.InputValue,
            SelectedDocumentId: selection.DocumentId);

        if (isSheetSet)
        {
            documentState.SheetSelection.Apply(intent);
        }
        else
        {
            documentState.GeometrySelection.Apply(intent);
        }
    }
}
