/*
 * Connects sign-in, backend switches, document lifecycle and project metadata to the per-document
 * streaming and publishing toggles. SubscribePluginEvents attaches the handlers, and
 * UnsubscribePluginEvents detaches the same set. Sign-in and backend changes reset states or
 * request project configuration, with the active document first. A change to a state's
 * StreamEnabled or PublishEnabled goes through StartStreamOrPublishing. That method checks that
 * Revit is idle and not in edit mode, prepares the publishing view, waits for metadata and then
 * starts the work, usually turning the toggle back off if any step fails. Incoming project
 * configurations are matched to states by document id.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.ExternalEventHandler;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Utilities;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit;

/// <summary>
/// Encapsulates Zalsavex related Plugin events. 
/// </summary>
internal sealed class PluginEventsManager
{
  private readonly DocumentStateManager documentStateManager;
  private readonly IBackendNotificationService notifications;
  private readonly MetadataManager metadataManager;
  private readonly GeometryPublishingService geometryPublishingService;
  private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
  private readonly EditModeChecker editModeChecker;
  private readonly ILogger<PluginEventsManager> logger;
  private readonly IAuthFlow authFlow;

  /// <summary>
  /// PluginEventsManager Constructor
  /// </summary>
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
    this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
    this.notifications = notifications.ThrowIfNull(nameof(notifications));
    this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
    this.geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
    this.connectionRecoveryHandler = connectionRecoveryHandler.ThrowIfNull(nameof(connectionRecoveryHandler));
    this.editModeChecker = editModeChecker.ThrowIfNull(nameof(editModeChecker));
    this.logger = logger.ThrowIfNull(nameof(logger));
    // Unlike the other dependencies, authFlow is stored without a null check; a null value only
    // fails later, when events are subscribed.
    this.authFlow = authFlow;
  }

  /// <summary>
  /// Only states that exist at call time are subscribed here; states created later are picked up
  /// through OnStateCreated. C# events add a handler on every +=, so this should run once for each
  /// UnsubscribePluginEvents call.
  /// </summary>
  public void SubscribePluginEvents()
  {
    authFlow.OnLoggedIn += OnLoggedIn;
    authFlow.OnLoggedOut += OnLoggedOut;
    // The message itself is discarded; only the fact that the backend changed is acted on.
    Messenger.Register<BackendChangedMessage>(this, _ => OnBackendChanged());
    documentStateManager.OnStateCreated += OnStateCreated;
    documentStateManager.OnStateRemoving += OnStateRemoving;
    foreach (var state in documentStateManager.StreamingStates)
    {
      SubscribeStreamingState(state);
    }
    metadataManager.OnProjectConfigReceived += OnProjectConfigReceived;
  }

  public void UnsubscribePluginEvents()
  {
    authFlow.OnLoggedIn -= OnLoggedIn;
    authFlow.OnLoggedOut -= OnLoggedOut;
    Messenger.Unregister<BackendChangedMessage>(this);
    documentStateManager.OnStateCreated -= OnStateCreated;
    documentStateManager.OnStateRemoving -= OnStateRemoving;
    foreach (var state in documentStateManager.StreamingStates)
    {
      UnsubscribeStreamingState(state);
    }
    metadataManager.OnProjectConfigReceived -= OnProjectConfigReceived;
  }

  private void OnLoggedIn()
  {
    var active = documentStateManager.Active;
    // The returned task is not awaited, so the configuration requests below go out without waiting
    // for notifications to start.
    notifications.StartAsync();

    // Request project configuration for active state
    metadataManager.Request(active?.Project, active?.DocumentId, false);

    // Call request on non-active states
    foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
    {
      metadataManager.Request(state?.Project, state?.DocumentId, true);
    }
  }

  /// <summary>
  /// All states are reset before any configuration is requested again, so nothing stale is left
  /// when new configurations arrive.
  /// </summary>
  private void OnBackendChanged()
  {
    var active = documentStateManager.Active;

    // Reset active state
    active?.Reset();

    // Reset non-active states
    foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
    {
      state.Reset();
    }

    // Request project configuration for active state
    metadataManager.Request(active?.Project, active?.DocumentId, false);

    // Call request on non-active states
    foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
    {
      metadataManager.Request(state.Project, state.DocumentId, true);
    }
  }

  private async void OnLoggedOut()
  {
    var active = documentStateManager.Active;

    // Reset active state
    if (active != null)
    {
      active.Reset();
    }

    // Reset non-active states
    foreach (var state in documentStateManager.StreamingStates.Where(s => s != documentStateManager.Active))
    {
      state.Reset();
    }

    // Notifications stop only after every state has been reset.
    await notifications.StopAsync();
  }

  private void OnStateCreated(DocumentState state)
  {
    SubscribeStreamingState(state);
  }

  private void OnStateRemoving(DocumentState state)
  {
    // Detaching here means a removed state's property changes no longer start or stop streaming.
    UnsubscribeStreamingState(state);
  }

  private void SubscribeStreamingState(StreamingState state)
  {
    state.PropertyChanged += OnStreamingStatePropertyChanged;
  }

  private void UnsubscribeStreamingState(StreamingState state)
  {
    state.PropertyChanged -= OnStreamingStatePropertyChanged;
  }

  /// <summary>
  /// Any other property name, or a sender that is not a StreamingState, is ignored.
  /// </summary>
  private void OnStreamingStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    if (sender is not StreamingState state)
    {
      return;
    }
    switch (e.PropertyName)
    {
      case nameof(StreamingState.StreamEnabled):
        OnStreamingChanged(state, state.StreamEnabled);
        break;
      case nameof(StreamingState.PublishEnabled):
        OnPublishingChanged(state, state.PublishEnabled);
        break;
    }
  }

  private async void OnStreamingChanged(StreamingState state, bool streaming)
  {
    // The cast throws InvalidCastException if the state is not a DocumentState.
    var documentState = (DocumentState)state;

    if (streaming)
    {
      // On failure onFailure sets StreamEnabled to false, which comes back into this method
      // through the stop branch.
      await StartStreamOrPublishing(
          documentState,
          false,
          (ds, ct) => geometryPublishingService?.StartStream(ds, ct),
          ds => ds.StreamEnabled = false);
    }
    else
    {
      // User clicked Stop while connected — reset the recovery flag so
      // connection monitoring is not disturbed.
      documentState.IsConnectionLostDuringStreaming = false;
      geometryPublishingService?.StopStream(documentState);
      // The token source cancelled here is the one StartStreamOrPublishing reads. A start still in
      // progress for this document can therefore end in its cancellation branch.
      StreamUtilities.QueueCancel(documentState.CancellationTokenSource, logger: null);
    }

    // For a start, this line runs only after the awaited start has finished or failed.
    logger.LogInformation("Streaming changed - {Streaming}. Project {ProjectId}, board {BoardId}.",
      streaming, documentState.ProjectId, documentState.ProjectBoardId);
  }

  private async void OnPublishingChanged(StreamingState state, bool publishing)
  {
    var documentState = (DocumentState)state;

    if (publishing)
    {
      await StartStreamOrPublishing(
          documentState,
          true,
          (ds, ct) => geometryPublishingService?.Publish(ds, ct),
          ds => ds.PublishEnabled = false);
    }
    else
    {
      // Turning publishing off only cancels the document's token; unlike streaming, no stop call
      // is made on the publishing service.
      StreamUtilities.QueueCancel(documentState.CancellationTokenSource, logger: null);
    }

    logger.LogInformation("Publishing changed - {Publishing}. Project {ProjectId}, board {BoardId}.",
      publishing, documentState.ProjectId, documentState.ProjectBoardId);
  }

  /// <summary>
  /// Starts geometry streaming again after a connection-loss recovery has been confirmed.
  /// Does not reset the recovery success/failure flags.
  /// </summary>
  internal Task RestartStreamAfterRecoveryAsync(DocumentState documentState)
  {
    // This does the same as the start branch of OnStreamingChanged without going through the
    // StreamEnabled toggle. It returns the task so the caller can await it, and a failure still
    // sets StreamEnabled to false.
    return StartStreamOrPublishing(
        documentState,
        false,
        (d, ct) => geometryPublishingService?.StartStream(d, ct),
        d => d.StreamEnabled = false);
  }

  private async System.Threading.Tasks.Task StartStreamOrPublishing(
    DocumentState documentState,
    bool isPublishing,
    Func<DocumentState, CancellationToken, Task> onSuccess,
    Action<DocumentState> onFailure)
  {
    // The token is read once, so a token source swapped in later does not affect this run.
    var cancellationToken = documentState.CancellationTokenSource.Token;
    var progressReporter = documentState.ProgressReporter;
    // The streaming panel is shown for both publishing and streaming.
    documentState.NoodleProjectViewModel.ActivePanel = "streaming";
    progressReporter.ReportStartingStreaming(ConversionType.Geometry);

    try
    {
      var isEditMode = false;
      // The condition is true when the external event reports false (logged as Revit being busy)
      // or when the callback found edit mode. isEditMode is read only after the await, so it holds
      // the value set inside the callback.
      if (!await documentState.AsyncExternalEvent.RaiseAsync(() =>
      {
        if (documentState.Document.IsInEditMode())
        {
          isEditMode = true;
        }
      }, cancellationToken, true) | isEditMode)
      {
        var operation = isPublishing ? "publishing" : "streaming";
        logger.LogInformation("Cannot start {Operation}: {Reason}", operation, isEditMode ? "Revit is in edit mode." : "Revit is busy with an active command.");
        documentState.NoodleProjectViewModel.SetEditModeBlocked(isPublishing);
        progressReporter.ReportStreamFinished(ConversionType.Geometry);
        // Suppress onFailure for edit-mode interruptions — resetting StreamEnabled/PublishEnabled
        // would cascade to OnStreamingChanged/OnPublishingChanged and freeze the toggles.
        // Streaming is still running or will retry on the next UpdateGeometry.
        if (!isPublishing && documentState.ModelData.StreamSession != null)
        {
          return;
        }
        onFailure(documentState);
        return;
      }

      var viewCreated = false;
      await documentState.AsyncExternalEvent.RaiseAsync(
        () => viewCreated = documentState.PublishViewManager.GetOrCreateAndActivatePublishingView(),
        cancellationToken,
        isExpectedToWait: false);
      // Both an external event that never ran the callback and a view that was not created leave
      // viewCreated false, and either case ends in the general error path.
      if (!viewCreated)
      {
        throw new InvalidOperationException("Publishing view was not created.");
      }

      // A false result from the metadata wait is also routed to the general error path, so the
      // toggle is reset.
      if (!await metadataManager.WaitForCompletionAsync())
      {
        throw new InvalidOperationException("Metadata sync did not complete.");
      }

      // Because geometryPublishingService is called with ?., a null service yields a null task,
      // which is turned into an exception instead of being awaited.
      await (onSuccess(documentState, cancellationToken)
        ?? throw new InvalidOperationException("Geometry publishing service is not available."));
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      logger.LogInformation("{Operation} canceled - start. Project {ProjectId}, board {BoardId}.",
        isPublishing ? "Publish" : "Stream", documentState.ProjectId, documentState.ProjectBoardId);
      progressReporter.ReportStreamCanceled(ConversionType.Geometry);
      progressReporter.ReportStreamFinished(ConversionType.Geometry);
      onFailure(documentState);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to start {Operation}.", isPublishing ? "publishing" : "streaming");
      // If the failure looks like a lost connection to the backend, treat it as
      // connection-loss and let the recovery handler take over. Publishing has
      // nothing to retry, so it keeps the terminal error path below.
      if (!isPublishing && connectionRecoveryHandler.ShouldHandleAsConnectionLoss(ex))
      {
        // This return skips the error reports and onFailure, so the streaming toggle is left for
        // the recovery handler to act on.
        connectionRecoveryHandler.HandleConnectionLostDuringStreaming(documentState);
        return;
      }
      // The same error report is used whether the failed start was a stream or a publish.
      progressReporter.ReportPublishingFinished(ConversionType.Geometry, ConversionStatus.Error);
      progressReporter.ReportStreamFinished(ConversionType.Geometry);
      onFailure(documentState);
    }
  }

  private void OnProjectConfigReceived(Core.Models.Domain.DomainProject project, Guid documentId)
  {
    // Only the first state with a matching document id is updated, and configurations for unknown
    // documents are dropped.
    var state = documentStateManager.StreamingStates.FirstOrDefault(d => d.DocumentId == documentId);
    if (state != null)
    {
      // When the configuration is ignored, the log reports its organization against the state's
      // organization, which is left unchanged.
      if (state.NoodleProjectViewModel.ShouldIgnoreProjectConfig(project))
      {
        logger.LogInformation("Ignored project {ProjectId} config. Organization {ProjectOrganizationId} does not match selected organization {OrganizationId}.",
          project.ProjectId, project.OrganizationId, state.OrganizationId);
        return;
      }

      // The organization is always taken from the incoming configuration, even when the project
      // itself compares equal.
      state.OrganizationId = project.OrganizationId;
      // Project is reassigned only when it differs by Equals, so an equal configuration keeps the
      // existing instance.
      if (!project.Equals(state.Project))
      {
        state.Project = project;
      }
      if (!project.IsDisconnected())
      {
        // Comment monitoring starts on every accepted configuration unless the project reports
        // itself as disconnected.
        state.BackendCommentMonitor.StartMonitoring(project);
      }
      logger.LogDebug("Project \"{ProjectName}\"({ProjectId} id, {OrgId} organization) is set for {DocumentId} document.", project.ProjectName, project.ProjectId, project.OrganizationId, documentId);
    }
  }
}
