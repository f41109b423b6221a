/*
 * Connects plugin-wide events to per-document streaming and publishing work. SubscribePluginEvents
 * attaches handlers to login and logout, backend-change messages, document state creation and
 * removal, project config arrival, and the PropertyChanged event of every current streaming state.
 * UnsubscribePluginEvents detaches the same set, so the two methods are meant to be called as a
 * pair. A change to StreamEnabled or PublishEnabled is routed to a start or stop path. Both start
 * paths and RestartStreamAfterRecoveryAsync share StartStreamOrPublishing, which calls the
 * supplied failure delegate to switch the flag back off when a start cannot go ahead.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit;

/// <summary>
/// Heart of the plugin. It connects revit events with handlers.
/// </summary>
internal sealed partial class PluginEventsManager
{
    private readonly DocumentStateManager documentStateManager;
    private readonly IBackendNotificationService notifications;
    private readonly MetadataManager metadataManager;
    private readonly GeometryPublishingService geometryPublishingService;
    private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
    private readonly EditModeChecker editModeChecker;
    private readonly ILogger<PluginEventsManager> logger;
    private readonly IAuthFlow? authFlow;

    /// <summary>
    /// Initializes an instance of the <see cref="PluginEventsManager"/> class.
    /// </summary>
    /// <param name="notifications"><see cref="IBackendNotificationService"/> used to communicate with the backend.</param>
    /// <param name="metadataManager"><see cref="MetadataManager"/> used to get project related data.</param>
    public PluginEventsManager(
        DocumentStateManager documentStateManager,
        IBackendNotificationService notifications,
        MetadataManager metadataManager,
        GeometryPublishingService geometryPublishingService,
        StreamConnectionRecoveryHandler connectionRecoveryHandler,
        EditModeChecker editModeChecker,
        IAuthFlow authFlow,
        ILogger<PluginEventsManager> logger)
    {
        // Every dependency except authFlow passes through ThrowIfNull before it is stored.
        this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
        this.notifications = notifications.ThrowIfNull(nameof(notifications));
        this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
        this.geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
        this.connectionRecoveryHandler = connectionRecoveryHandler.ThrowIfNull(nameof(connectionRecoveryHandler));
        this.editModeChecker = editModeChecker.ThrowIfNull(nameof(editModeChecker));
        this.logger = logger.ThrowIfNull(nameof(logger));
        this.authFlow = authFlow;
    }

    /// <summary>
    /// Subscribes to important events.
    /// </summary>
    public void SubscribePluginEvents()
    {
        authFlow.OnLoggedIn += this.OnLoggedIn;
        authFlow.OnLoggedOut += this.OnLoggedOut;

        // The message body is discarded, and this instance is the recipient key that Unregister
        // uses later to remove the registration.
        Messenger.Register<BackendChangedMessage>(this, _ => this.OnBackendChanged());

        documentStateManager.OnStateCreated += this.OnStateCreated;
        documentStateManager.OnStateRemoving += this.OnStateRemoving;

        // States that exist before subscription get their handler here, and states created
        // afterwards get it through OnStateCreated.
        foreach (var documentState in documentStateManager.StreamingStates)
        {
            this.SubscribeStreamingState(documentState);
        }
        metadataManager.OnProjectConfigReceived += this.OnProjectConfigReceived;
    }

    /// <summary>
    /// Unsubscribes from events done with <see cref="SubscribePluginEvents"/> method.
    /// </summary>
    public void UnsubscribePluginEvents()
    {
        authFlow.OnLoggedIn -= this.OnLoggedIn;
        authFlow.OnLoggedOut -= this.OnLoggedOut;
        Messenger.Unregister<BackendChangedMessage>(this);

        documentStateManager.OnStateCreated -= this.OnStateCreated;
        documentStateManager.OnStateRemoving -= this.OnStateRemoving;

        foreach (var documentState in documentStateManager.StreamingStates)
        {
            this.UnsubscribeStreamingState(documentState);
        }
        metadataManager.OnProjectConfigReceived -= this.OnProjectConfigReceived;
    }

    /// <summary>
    /// Handles the <see cref="IAuthFlow.OnLoggedOut"/> event.
    /// </summary>
    private async void OnLoggedOut()
    {
        // The active state is reset first, and the Where filter then skips it so that it is not
        // reset a second time.
        documentStateManager.Active?.Reset();

        foreach (var state in documentStateManager.StreamingStates.Where(s => s != documentStateManager.Active))
            state.Reset();

        // Because this is an async void event handler, the code that raised the event does not
        // wait for StopAsync and cannot observe its exceptions.
        await notifications.StopAsync();
    }

    /// <summary>
    /// Event <see cref="StreamingStateMapBase{TKey, TState}.OnStateCreated"/> handler.
    /// </summary>
    private void OnStateCreated(DocumentState state)
    {
        this.SubscribeStreamingState(state);
    }

    /// <summary>
    /// Event <see cref="StreamingStateMapBase{TKey, TState}.OnStateRemoving"/> handler.
    /// </summary>
    private void OnStateRemoving(DocumentState state)
    {
        this.UnsubscribeStreamingState(state);
    }

    /// <summary>
    /// Adds a handler to the <see cref="StreamingState.PropertyChanged"/> event.
    /// </summary>
    private void SubscribeStreamingState(StreamingState state)
    {
        state.PropertyChanged += this.OnStreamingStatePropertyChanged;
    }

    /// <summary>
    /// Removes a handler from the <see cref="StreamingState.PropertyChanged"/> event.
    /// </summary>
    private void UnsubscribeStreamingState(StreamingState state)
    {
        state.PropertyChanged -= this.OnStreamingStatePropertyChanged;
    }

    /// <summary>
    /// Event <see cref="StreamingState.PropertyChanged"/> handler.
    /// </summary>
    private void OnStreamingStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Senders that are not StreamingState instances are ignored.
        if (sender is not StreamingState state)
        {
            return;
        }

        // Changes to any other property are ignored.
        switch (e.PropertyName)
        {
            case nameof(StreamingState.StreamEnabled):
                this.OnStreamingChanged(state, state.StreamEnabled);
                break;
            case nameof(StreamingState.PublishEnabled):
                this.OnPublishingChanged(state, state.PublishEnabled);
                break;
        }
    }

    /// <summary>
    /// Called when the <see cref="StreamingState.StreamEnabled"/> property of the <paramref name="state"/> parameter is updated.
    /// </summary>
    private async void OnStreamingChanged(StreamingState state, bool streaming)
    {
        // The cast requires every state that reaches this handler to be a DocumentState, and any
        // other subtype throws InvalidCastException.
        var documentState = (DocumentState)state;
        if (streaming)
        {
            // The failure delegate sets StreamEnabled back to false; if that setter raises
            // PropertyChanged, the handler runs again and takes the stop branch.
            await this.StartStreamOrPublishing(documentState, false, (ds, ct) => geometryPublishingService?.StartStream(ds, ct), ds => ds.StreamEnabled = false);
        }
        else
        {
            // The stop sequence clears the connection-lost flag, stops the stream, and then queues
            // cancellation of the document's token source, which any StartStreamOrPublishing run
            // still in progress reads its token from.
            documentState.IsConnectionLostDuringStreaming = false;
            geometryPublishingService?.StopStream(documentState);
            StreamUtilities.QueueCancel(documentState.CancellationTokenSource);
        }

        // This log line runs on both branches, and on the start branch it runs only after the
        // start attempt has finished.
        logger.LogInformation("Streaming changed - {Streaming}. Project {ProjectId}, board {BoardId}.",
            streaming, documentState.ProjectId, documentState.ProjectBoardId);
    }

    /// <summary>
    /// Called when the <see cref="StreamingState.PublishEnabled"/> property of the <paramref name="state"/> parameter is updated.
    /// </summary>
    private async void OnPublishingChanged(StreamingState state, bool publishing)
    {
        var documentState = (DocumentState)state;
        if (publishing)
        {
            await this.StartStreamOrPublishing(
                documentState,
                true,
                (ds, ct) => geometryPublishingService?.Publish(ds, ct),
                ds => ds.PublishEnabled = false);
        }
        else
        {
            // Turning publishing off only queues cancellation, with no StopStream call, unlike the
            // streaming stop branch.
            StreamUtilities.QueueCancel(documentState.CancellationTokenSource);
        }

        logger.LogInformation("Publishing changed - {Publishing}. Project {ProjectId}, board {BoardId}.",
            publishing, documentState.ProjectId, documentState.ProjectBoardId);
    }

    /// <summary>
    /// This uses the same delegates as the streaming branch of OnStreamingChanged, but it returns
    /// the Task so that the caller can await the restart and observe its failures.
    /// </summary>
    internal Task RestartStreamAfterRecoveryAsync(DocumentState documentState) =>
        this.StartStreamOrPublishing(
            documentState,
            isPublishing: false,
            onSuccess: (ds, ct) => geometryPublishingService?.StartStream(ds, ct),
            onFailure: ds => ds.StreamEnabled = false);

    private async Task StartStreamOrPublishing(
        DocumentState documentState,
        bool isPublishing,
        Func<DocumentState, CancellationToken, Task> onSuccess,
        Action<DocumentState> onFailure)
    {
        // The token is read once, so replacing the document's CancellationTokenSource later has no
        // effect on this run.
        var cancellationToken = documentState.CancellationTokenSource.Token;
        var progressReporter = documentState.ProgressReporter;
        // The panel switches to "streaming" for both operations, and the UI is told that a general
        // conversion is starting.
        documentState.NoodleProjectViewModel.ActivePanel = "streaming";
        progressReporter.ReportStartingStreaming(ConversionType.General);

        try
        {
            var isEditMode = false;
            // The first external event tests whether Revit will run the callback; inside it, an
            // edit-mode checker that reports active edit mode is logged and reset.
            var raisedSuccessfully = await documentState.AsyncExternalEvent.RaiseAsync(() =>
            {
                if (editModeChecker.IsActiveEditMode)
                {
                    logger.LogWarning("Edit mode checker was stale; resetting.");
                    editModeChecker.Reset();
                }
            }, cancellationToken, true);

            if (!raisedSuccessfully || isEditMode)
            {
                var operation = isPublishing ? "publishing" : "streaming";
                logger.LogInformation("Cannot start {Operation}: {Reason}", operation,
                    isEditMode ? "Revit is in edit mode." : "Revit is busy with an active command.");
                documentState.NoodleProjectViewModel.SetEditModeBlocked(isPublishing);
                progressReporter.ReportStreamFinished(ConversionType.General);

                // When publishing, or when streaming with no StreamSession, the flag is reverted;
                // a stream that already has a session keeps StreamEnabled set.
                if (isPublishing || documentState.ModelData.StreamSession == null)
                {
                    onFailure(documentState);
                }

                return;
            }

            var viewCreated = false;
            // The RaiseAsync result is not checked here, so success is judged only by viewCreated,
            // which the callback sets through the closure.
            await documentState.AsyncExternalEvent.RaiseAsync(() =>
            {
                viewCreated = documentState.PublishViewManager.GetOrCreateAndActivatePublishingView();
            }, cancellationToken, false);
            if (!viewCreated)
                throw new InvalidOperationException("Publishing view was not created.");

            // Geometry is not sent until the metadata manager reports that its sync is complete,
            // and a false result aborts the start.
            if (!await metadataManager.WaitForCompletionAsync())
                throw new InvalidOperationException("Metadata sync did not complete.");

            // onSuccess returns null when geometryPublishingService is null, because of the ?.
            // call; the ?? throw turns that null into an exception for the general catch below.
            await (onSuccess(documentState, cancellationToken) ??
                throw new InvalidOperationException("Geometry publishing service is not available."));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter accepts a cancellation only when this run's own token was cancelled; any
            // other OperationCanceledException falls through to the general catch.
            logger.LogInformation("{Operation} canceled - start. Project {ProjectId}, board {BoardId}.",
                isPublishing ? "Publish" : "Stream", documentState.ProjectId, documentState.ProjectBoardId);
            progressReporter.ReportStreamCanceled(ConversionType.General);
            progressReporter.ReportStreamFinished(ConversionType.General);
            onFailure(documentState);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start {Operation}.", isPublishing ? "publishing" : "streaming");

            // A streaming failure that the recovery handler classes as a connection loss is handed
            // to it, and the method returns without calling onFailure, so StreamEnabled stays
            // true.
            if (!isPublishing &&
                connectionRecoveryHandler.ShouldHandleAsConnectionLoss(ex))
            {
                connectionRecoveryHandler.HandleConnectionLostDuringStreaming(documentState);
                return;
            }

            // Publishing-finished with an Error status is reported for both operations, followed
            // by stream-finished, before the flag is reverted.
            progressReporter.ReportPublishingFinished(ConversionType.General, ConversionStatus.Error);
            progressReporter.ReportStreamFinished(ConversionType.General);
            onFailure(documentState);
        }
    }

    /// <summary>
    /// Event <see cref="MetadataManager.OnProjectConfigReceived"/> handler.
    /// </summary>
    private void OnProjectConfigReceived(DomainProject project, Guid documentId)
    {
        // The first streaming state whose DocumentId matches receives the config, and a config for
        // an unknown document is dropped silently.
        var documentState = documentStateManager.StreamingStates.FirstOrDefault(d =>
            d.DocumentId == documentId);
        if (documentState != null)
        {
            // When the view model rejects the config, the log records the project's organization
            // next to the state's current OrganizationId, and the state is left unchanged.
            if (documentState.NoodleProjectViewModel.ShouldIgnoreProjectConfig(project))
            {
                logger.LogInformation(
                    "Ignored project {ProjectId} config. Organization {ProjectOrganizationId} does not match selected organization {OrganizationId}.",
                    project.ProjectId,
                    project.OrganizationId,
                    documentState.OrganizationId);

                return;
            }

            // The state adopts the project's organization, so later ShouldIgnoreProjectConfig
            // checks compare against this value.
            documentState.OrganizationId = project.OrganizationId;
            // The setter runs only when the project differs by Equals, so receiving an equal
            // config again leaves Project untouched.
            if (!project.Equals(documentState.Project))
                documentState.Project = project;

            // Comment monitoring starts only for projects that IsDisconnected does not mark as
            // disconnected.
            if (!project.IsDisconnected())
                documentState.BackendCommentMonitor.StartMonitoring(project);

            logger.LogDebug("Project \"{ProjectName}\"({ProjectId} id, {OrgId} organization) is set for {DocumentId} document.",
                project.ProjectName, project.ProjectId, project.OrganizationId, documentId);
        }
    }
}
