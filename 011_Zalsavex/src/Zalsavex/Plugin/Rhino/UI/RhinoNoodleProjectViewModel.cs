/*
 * Adapts the shared project view model to Rhino by wiring its commands to
 * PluginFacade.StreamingState, the comment editor integration and the asset-name dialog. Actions
 * that touch Rhino's UI are marshalled with RhinoApp.InvokeOnUiThread, and some are first detached
 * from the current call through InvokeAsNewEvent. Turning streaming or publishing on waits for the
 * metadata manager before changing state, and a failed wait closes the started progress with an
 * error. If a name dialog is requested while the assets list is syncing, it is deferred through
 * pendingGeometryNameModal until the base class reports the list ready or failed.
 */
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
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Managers;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Rhino;
using System;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Rhino.UI;

internal class RhinoNoodleProjectViewModel : NoodleProjectViewModel
{
    private readonly RhinoDocEventsManager docEventsManager;
    private readonly MessageBoxFactory messageBoxFactory;
    private readonly MetadataManager metadataManager;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    /// <summary>
    /// Set when a name dialog was requested during an assets-list sync. OnAssetsListReady consumes
    /// it once, and OnAssetsListSyncFailed clears it.
    /// </summary>
    private bool pendingGeometryNameModal;

    public RhinoNoodleProjectViewModel(
        RhinoDocEventsManager docEventsManager,
        RhinoCommentEditorPluginIntegration commentEditorPluginIntegration,
        NoodleViewModel noodleViewModel,
        MessageBoxFactory messageBoxFactory,
        IStreamProgressReporter streamProgressReporter,
        IUserSettingsSyncManager userSettingsManager,
        ITransport transport,
        IProjectAssetsService projectAssetsService,
        IProjectsService projectsService,
        IBackendNotificationService notifications,
        MetadataManager metadataManager,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        ISyncRequestsDispatcher syncDispatcher,
        ILogger<RhinoNoodleProjectViewModel> logger
    )
        : base(
            noodleViewModel,
            streamProgressReporter,
            userSettingsManager,
            transport,
            projectAssetsService,
            projectsService,
            notifications,
            optionsMonitor,
            syncDispatcher,
            logger
        )
    {
        this.docEventsManager = docEventsManager.ThrowIfNull(nameof(docEventsManager));
        this.messageBoxFactory = messageBoxFactory.ThrowIfNull(nameof(messageBoxFactory));
        this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
        this.optionsMonitor = optionsMonitor.ThrowIfNull(nameof(optionsMonitor));
        ChangeProjectCommand = new RelayCommand<ChangeProjectCommandParameter>(
            ChangeProjectCommandHandler,
            p => p is not null
        );
        ChangeStreamingCommand = new AsyncRelayCommand<bool>(ChangeStreamOperationCommand);
        ChangePublishingCommand = new AsyncRelayCommand<bool>(ChangePublishOperationCommand);
        // Runs the ZalsavexPluginAddComment command through Rhino's script runner with echo on,
        // queued as a new event rather than run inside the command call.
        PlaceCommentCommand = new RelayCommand(
            () => InvokeAsNewEvent(() =>
                RhinoApp.RunScript("ZalsavexPluginAddComment", echo: true)),
            null
        );
        // Can run only while the noodle view shows comments on views and the comment's ObjectId is
        // not Guid.Empty.
        SelectCommentCommand = new RelayCommand<DomainComment>(
            c => RhinoApp.InvokeOnUiThread(() =>
                commentEditorPluginIntegration.SelectCommentFromNoodle(c!.ObjectId)),
            c =>
                noodleViewModel is { ShowCommentsOnViews: true }
                && c?.ObjectId != Guid.Empty
        );
        SetCommentStatusCommand = new RelayCommand<(Guid commentId, DomainCommentStatus status)>(
            p => RhinoApp.InvokeOnUiThread(() =>
                commentEditorPluginIntegration.SetCommentStatus(p.commentId, p.status)),
            p => p.commentId != Guid.Empty
        );
        DeleteCommentCommand = new RelayCommand<Guid>(
            i => RhinoApp.InvokeOnUiThread(() => commentEditorPluginIntegration.DeleteComment(i)),
            i => i != Guid.Empty
        );
        // A null argument counts as true, so by default a new draft is created without opening the
        // name dialog.
        PublishNewGeometryAssetCommand = new RelayCommand<bool?>(s =>
            PublishNew3DAssetOperationCommand(s ?? true)
        );
        Edit3dAssetNameCommand = new RelayCommand(() => InvokeAsNewEvent(Edit3dAssetName));
    }

    /// <summary>
    /// Does nothing if the project is already disconnected; otherwise it clears the streaming
    /// project, passing false as the second argument.
    /// </summary>
    protected override void DisconnectStreamingProject()
    {
        RhinoStreamingState stateManager = PluginFacade.StreamingState;
        if (stateManager.Project.IsDisconnected())
        {
            return;
        }

        stateManager.ChangeProject(null, false);
    }

    /// <summary>
    /// Task.Run returns at once, so the caller does not wait; the action is then marshalled from a
    /// worker thread back onto Rhino's UI thread.
    /// </summary>
    private static void InvokeAsNewEvent(Action action)
    {
        _ = Task.Run(() => RhinoApp.InvokeOnUiThread(action));
    }

    /// <summary>
    /// Cases: a disconnected selection with the option off calls ChangeProject(null, true); a
    /// disconnected selection with the option on calls DisconnectDocument; any other selection
    /// calls ChangeProject with the project resolved from the list.
    /// </summary>
    private void ChangeProjectCommandHandler(ChangeProjectCommandParameter? p)
    {
        if (p is null)
        {
            return;
        }

        // A disconnected project selection clears the project, passing true where
        // DisconnectStreamingProject passes false, unless the option below applies.
        if (p.Project.IsDisconnected() && !optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument)
        {
            PluginFacade.StreamingState.ChangeProject(null, true);
            return;
        }

        DomainProject? project = ResolveProjectFromList(p.Project);
        // When this option is on, the disconnected selection disconnects the document instead.
        if (optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument && p.Project.IsDisconnected())
        {
            PluginFacade.StreamingState.DisconnectDocument();
            return;
        }

        PluginFacade.StreamingState.ChangeProject(project);
    }

    /// <summary>
    /// Disabling returns right away. Enabling reports a start, waits for metadata, checks geometry
    /// readiness, and only then sets StreamEnabled, so a failed check leaves it unchanged.
    /// </summary>
    private async Task ChangeStreamOperationCommand(bool enabled)
    {
        RhinoStreamingState stateManager = PluginFacade.StreamingState;
        if (!enabled)
        {
            // Moves the view off the streaming panel (case-insensitive match) to "share" when
            // streaming is turned off while that panel is showing.
            if (
                string.Equals(
                    ActivePanel,
                    "streaming",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                SetActivePanel("share");
            }

            stateManager.StreamEnabled = false;
            return;
        }

        // The start is reported before the metadata wait, so the streaming panel shows progress
        // during the wait.
        stateManager.StreamProgressReporter.ReportStartingStreaming(ConversionType.General);
        SetActivePanel("streaming");

        if (await metadataManager.WaitForCompletionAsync())
        {
            if (!EnsureGeometryPublishReady())
            {
                // Both the error and the stream-finished reports are needed to close the operation
                // started above.
                stateManager.StreamProgressReporter.ReportPublishingFinished(
                    ConversionType.General,
                    ConversionStatus.Error
                );
                stateManager.StreamProgressReporter.ReportStreamFinished(ConversionType.General);
                return;
            }

            stateManager.StreamEnabled = enabled;
            return;
        }

        // Reached when the metadata wait returns false. This uses the same error pair as the
        // readiness failure.
        stateManager.StreamProgressReporter.ReportPublishingFinished(
            ConversionType.General,
            ConversionStatus.Error
        );
        stateManager.StreamProgressReporter.ReportStreamFinished(ConversionType.General);
    }

    /// <summary>
    /// Follows the same steps as the streaming toggle but sets PublishEnabled. Turning it off does
    /// not change the active panel.
    /// </summary>
    private async Task ChangePublishOperationCommand(bool enabled)
    {
        RhinoStreamingState stateManager = PluginFacade.StreamingState;
        if (!enabled)
        {
            stateManager.PublishEnabled = false;
            return;
        }

        stateManager.StreamProgressReporter.ReportStartingStreaming(ConversionType.General);
        SetActivePanel("streaming");

        if (await metadataManager.WaitForCompletionAsync())
        {
            if (!EnsureGeometryPublishReady())
            {
                stateManager.StreamProgressReporter.ReportPublishingFinished(
                    ConversionType.General,
                    ConversionStatus.Error
                );
                stateManager.StreamProgressReporter.ReportStreamFinished(ConversionType.General);
                return;
            }

            stateManager.PublishEnabled = enabled;
            return;
        }

        stateManager.StreamProgressReporter.ReportPublishingFinished(
            ConversionType.General,
            ConversionStatus.Error
        );
        stateManager.StreamProgressReporter.ReportStreamFinished(ConversionType.General);
    }

    /// <summary>
    /// Applies a new draft selection named from the active document and the last opened file path,
    /// which is empty if no file was opened. It then opens the rename dialog only when noModal is
    /// false.
    /// </summary>
    private void PublishNew3DAssetOperationCommand(bool noModal = true)
    {
        var lastOpenedFilePath = docEventsManager.LastOpenedFilePath ?? string.Empty;
        var almetiaName = RhinoDoc.ActiveDoc.GetAlmetiaName(lastOpenedFilePath);

        PluginFacade.StreamingState.GeometrySelection.Apply(
            AssetSelectionIntent.NewDraft(almetiaName!, AssetSelectionChangeReason.UserNewDraft)
        );

        if (noModal)
        {
            return;
        }

        // The dialog is deferred while the assets list syncs and is opened from OnAssetsListReady.
        if (IsAssetsListSyncing)
        {
            pendingGeometryNameModal = true;
            return;
        }

        InvokeAsNewEvent(Edit3dAssetName);
    }

    protected override void OnAssetsListReady()
    {
        if (!pendingGeometryNameModal)
        {
            return;
        }

        pendingGeometryNameModal = false;
        InvokeAsNewEvent(Edit3dAssetName);
    }

    protected override void OnAssetsListSyncFailed()
    {
        pendingGeometryNameModal = false;
    }

    /// <summary>
    /// Opens the name dialog prefilled with the current geometry asset name. A dialog that does not
    /// return true, or blank input, leaves the selection untouched.
    /// </summary>
    private void Edit3dAssetName()
    {
        RhinoStreamingState stateManager = PluginFacade.StreamingState;

        var dialog = messageBoxFactory.EditAssetNameDialog(
            stateManager.GeometryAsset.Name,
            GetEditNameDialogTitle(isSheetSet: false)
        );

        if (dialog.ShowDialog() is not true)
        {
            return;
        }

        var dataContext = dialog.DataContext as MessageBoxViewModel;
        if (string.IsNullOrWhiteSpace(dataContext?.InputValue))
        {
            return;
        }

        // The active asset is read after the dialog closes, so the rename targets whatever asset
        // is current at that point, keeping its Id and DocumentId.
        var active = stateManager.GeometryAsset;

        stateManager.GeometrySelection.Apply(
            new AssetSelectionIntent(
                AssetSelectionChangeReason.UserRenamed,
                active.Id,
                dataContext.InputValue,
                DocumentId: active.DocumentId
            )
        );
    }
}
