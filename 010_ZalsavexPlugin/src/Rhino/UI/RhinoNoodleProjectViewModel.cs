/*
 * A Rhino-side project view model that wires UI commands to the shared streaming state, the
 * comment editor and dialogs. Comment actions run on Rhino's UI thread. Actions started through
 * InvokeAsNewEvent run later on the UI thread, outside the current handler's call stack. The
 * stream and publish toggles first wait for metadata and geometry readiness, and on failure close
 * out the progress reports. A name dialog requested for a new draft while the assets list is
 * syncing waits in pendingGeometryNameModal until OnAssetsListReady or OnAssetsListSyncFailed
 * settles it.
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
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Rhino;

namespace Zalsavex.Plugin.Rhino.UI;

internal class RhinoNoodleProjectViewModel : NoodleProjectViewModel
{
    private readonly RhinoDocEventsManager docEventsManager;
    private readonly MessageBoxFactory messageBoxFactory;
    private readonly MetadataManager metadataManager;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;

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
        ILogger<RhinoNoodleProjectViewModel> logger)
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
            logger)
    {
        this.docEventsManager = docEventsManager.ThrowIfNull();
        this.messageBoxFactory = messageBoxFactory.ThrowIfNull();
        this.metadataManager = metadataManager.ThrowIfNull();
        this.optionsMonitor = optionsMonitor.ThrowIfNull();

        // The command can run only with a non-null parameter.
        ChangeProjectCommand = new RelayCommand<ChangeProjectCommandParameter>(
            ChangeProjectCommandHandler,
            p => p != null);
        ChangeStreamingCommand = new AsyncRelayCommand<bool>(ChangeStreamOperationCommand);
        ChangePublishingCommand = new AsyncRelayCommand<bool>(ChangePublishOperationCommand);
        // Runs the AddCommentCommand by its English name, deferred so it starts after the current
        // UI event finishes.
        PlaceCommentCommand = new RelayCommand(() => InvokeAsNewEvent(() => RhinoApp.RunScript("ZalsavexPluginAddComment", echo: true)));
        // Enabled only while comments are shown on views and the comment's ObjectId is not
        // Guid.Empty.
        SelectCommentCommand = new RelayCommand<DomainComment>(c =>
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                commentEditorPluginIntegration.SelectCommentFromNoodle(c.ObjectId);
            }));
        }, c => noodleViewModel.ShowCommentsOnViews && c?.ObjectId != Guid.Empty);
        // An empty id disables status changes; the change itself is marshalled to the UI thread.
        SetCommentStatusCommand = new RelayCommand<(Guid Id, DomainCommentStatus Status)>(
            p => RhinoApp.InvokeOnUiThread(new Action(() => commentEditorPluginIntegration.SetCommentStatus(p.Id, p.Status))),
            p => p.Id != Guid.Empty);
        DeleteCommentCommand = new RelayCommand<Guid>(
            i => RhinoApp.InvokeOnUiThread(new Action(() => commentEditorPluginIntegration.DeleteComment(i))),
            i => i != Guid.Empty);
        // A null parameter is treated as true, which creates the draft without opening the name
        // dialog.
        PublishNewGeometryAssetCommand = new RelayCommand<bool?>((bool? s) => PublishNew3DAssetOperationCommand(s ?? true));
        Edit3dAssetNameCommand = new RelayCommand(() => InvokeAsNewEvent(() => Edit3dAssetName()));
    }

    protected override void DisconnectStreamingProject()
    {
        RhinoStreamingState streamState = PluginFacade.StreamingState;
        // Nothing happens if the document is already disconnected, so ChangeProject(null) is not
        // repeated.
        if (streamState.Project.IsDisconnected())
            return;

        streamState.ChangeProject(null);
    }

    /// <summary>
    /// The thread-pool hop makes InvokeOnUiThread queue the action, instead of running it inside
    /// the current UI callback.
    /// </summary>
    private static void InvokeAsNewEvent(Action action)
        => Task.Run(() => RhinoApp.InvokeOnUiThread(action));

    /// <summary>
    /// Three outcomes. A disconnected selection with the option off changes the project to null
    /// with the extra true flag. A disconnected selection with the option on disconnects the
    /// document. Any other selection switches to the project resolved from the list.
    /// </summary>
    private void ChangeProjectCommandHandler(ChangeProjectCommandParameter p)
    {
        if (p == null)
            return;

        if (p.Project.IsDisconnected() && !optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument)
        {
            PluginFacade.StreamingState.ChangeProject(null, true);
            return;
        }

        DomainProject project = ResolveProjectFromList(p.Project);
        // When this option is set a disconnected selection disconnects the document instead.
        if (optionsMonitor.CurrentValue.AllowNoneProjectDisconnectDocument && p.Project.IsDisconnected())
        {
            PluginFacade.StreamingState.DisconnectDocument();
            return;
        }

        PluginFacade.StreamingState.ChangeProject(project);
    }

    private async Task ChangeStreamOperationCommand(bool enabled)
    {
        RhinoStreamingState state = PluginFacade.StreamingState;

        // Disabling switches away from the streaming panel only when it is the active one; the
        // panel name is compared ignoring case.
        if (!enabled)
        {
            if (string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
                SetActivePanel("share");

            state.StreamEnabled = false;
            return;
        }

        state.StreamProgressReporter.ReportStartingStreaming(ConversionType.Auto);
        SetActivePanel("streaming");

        // The readiness check runs only if the metadata wait returned true. Both must succeed
        // before streaming is switched on.
        if (await metadataManager.WaitForCompletionAsync() && EnsureGeometryPublishReady())
            state.StreamEnabled = true;
        else
        {
            // On failure, both finish reports are sent so the progress started above is closed.
            state.StreamProgressReporter.ReportPublishingFinished(ConversionType.Auto, ConversionStatus.Failed);
            state.StreamProgressReporter.ReportStreamFinished(ConversionType.Auto);
        }
    }

    private async Task ChangePublishOperationCommand(bool enabled)
    {
        RhinoStreamingState state = PluginFacade.StreamingState;

        if (!enabled)
        {
            // Unlike streaming, disabling publishing leaves the active panel unchanged.
            state.PublishEnabled = false;
            return;
        }

        state.StreamProgressReporter.ReportStartingStreaming(ConversionType.Auto);
        SetActivePanel("streaming");

        if (await metadataManager.WaitForCompletionAsync() && EnsureGeometryPublishReady())
            state.PublishEnabled = true;
        else
        {
            state.StreamProgressReporter.ReportPublishingFinished(ConversionType.Auto, ConversionStatus.Failed);
            state.StreamProgressReporter.ReportStreamFinished(ConversionType.Auto);
        }
    }

    /// <summary>
    /// True while a name dialog has been requested but the assets list has not finished syncing.
    /// </summary>
    private bool pendingGeometryNameModal;

    /// <summary>
    /// The draft is always applied first, named from the active document and the last opened path
    /// (empty when none). The name dialog follows only when noModal is false.
    /// </summary>
    private void PublishNew3DAssetOperationCommand(bool noModal = true)
    {
        string name = RhinoDoc.ActiveDoc.GetAlmetiaName(docEventsManager.LastOpenedFilePath ?? string.Empty);

        PluginFacade.StreamingState.GeometrySelection.Apply(AssetSelectionIntent.NewDraft(
            name,
            AssetSelectionChangeReason.NewDraft));

        if (noModal)
            return;

        // Defer the name dialog while the assets list is still syncing.
        if (IsAssetsListSyncing)
        {
            pendingGeometryNameModal = true;
            return;
        }

        InvokeAsNewEvent(() => Edit3dAssetName());
    }

    protected override void OnAssetsListReady()
    {
        if (!pendingGeometryNameModal)
            return;

        // Cleared before showing, so the deferred dialog opens at most once per request.
        pendingGeometryNameModal = false;
        InvokeAsNewEvent(() => Edit3dAssetName());
    }

    /// <summary>
    /// A failed sync drops the pending request, so no dialog appears later.
    /// </summary>
    protected override void OnAssetsListSyncFailed()
        => pendingGeometryNameModal = false;

    private void Edit3dAssetName()
    {
        RhinoStreamingState state = PluginFacade.StreamingState;

        MessageBox messageBox = messageBoxFactory.EditAssetNameDialog(
            state.GeometryAsset.Name,
            GetEditNameDialogTitle(withCategory: false));

        // A cancelled dialog, a missing DataContext, or blank or whitespace input leaves the name
        // unchanged.
        if (messageBox.ShowDialog() != true || messageBox.DataContext is not { } dataContext
                                            || string.IsNullOrWhiteSpace(dataContext.InputValue))
            return;

        // The current snapshot supplies the id and document id, so only the name changes in the
        // applied intent.
        AssetSelectionSnapshot current = state.GeometryAsset;
        state.GeometrySelection.Apply(new AssetSelectionIntent(
            AssetSelectionChangeReason.NameEdited,
            current.Id,
            dataContext.InputValue,
            current.DocumentId));
    }
}
