/*
 * Drives publishing and live streaming of the active Rhino document's geometry. Publish and
 * StartStream both create a cancellation source and run ScheduleStreamTask, which ensures a
 * project exists, rebuilds the snapshot of what was already published, and decides whether the
 * asset must be cleared. It then builds one task for the whole document with
 * CreateStreamTaskForActiveDoc and hands it to the scheduler. While that source is live, Stream
 * adds incremental conversions as separate tasks. When a task finishes, the finished actions
 * update selection, document id, stream config and the enabled flags, or send failures to
 * connection-loss handling, recovery-and-republish, or an error dialog.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Competition;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Services.FileHydration;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Api;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Conversions.Options;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Conversions.Rhino;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Mapping;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Owned;
using Zalsavex.Plugin.Rhino.Snapshots;
using Zalsavex.Plugin.Rhino.Streaming.Results;
using Zalsavex.Plugin.Rhino.ViewModels;
using Zalsavex.Plugin.UI.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using RhinoWindows;

namespace Zalsavex.Plugin.Rhino.Streaming;

internal class GeometryPublishingService
{
    #region Dependencies
    private readonly RhinoStreamingState streamingState;
    private readonly RhinoDocConverter rhinoDocConverter;
    private readonly DesignAppConverter designAppConverter;
    private readonly StreamTaskScheduler streamTaskScheduler;
    private readonly IUserSettingsSyncManager userSettingsSyncManager;
    private readonly IS3Transport s3Transport;
    private readonly ITransport transport;
    private readonly IBackendNotificationService notifications;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly ModalsHelper modalsHelper;
    private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<GeometryPublishingService> logger;

    /// <summary>
    /// Read from CurrentValue on every access, so an options change applies to the next read rather
    /// than being fixed at construction.
    /// </summary>
    private CorePluginOptions coreOptions => optionsMonitor.CurrentValue;
    #endregion Dependencies

    #region Fields
    /// <summary>
    /// Shared on/off state for the session. A non-null value means publishing or streaming is
    /// running, so Publish and StartStream refuse to start. StopStream and CancelPublish set it
    /// back to null, and ScheduleStreamTask replaces it on every call, including recovery
    /// reschedules.
    /// </summary>
    public CancellationTokenSource? StreamCancellationTokenSource;

    /// <summary>
    /// Throws when no session exists. ScheduleStreamTask reads it only after it has assigned the
    /// source.
    /// </summary>
    public CancellationToken CancellationToken =>
        StreamCancellationTokenSource?.Token ?? throw new InvalidOperationException("Streaming or publishing not started.");
    #endregion Fields

    #region Constructors
    public GeometryPublishingService(
        RhinoStreamingState streamingState,
        RhinoDocConverter rhinoDocConverter,
        DesignAppConverter designAppConverter,
        StreamTaskScheduler streamTaskScheduler,
        IUserSettingsSyncManager userSettingsSyncManager,
        IS3Transport s3Transport,
        ITransport transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        ModalsHelper modalsHelper,
        StreamConnectionRecoveryHandler connectionRecoveryHandler,
        ILoggerFactory loggerFactory,
        ILogger<GeometryPublishingService> logger)
    {
        this.streamingState = streamingState;
        this.rhinoDocConverter = rhinoDocConverter;
        this.designAppConverter = designAppConverter;
        this.streamTaskScheduler = streamTaskScheduler;
        this.userSettingsSyncManager = userSettingsSyncManager;
        this.s3Transport = s3Transport;
        this.transport = transport;
        this.notifications = notifications;
        this.optionsMonitor = optionsMonitor;
        this.modalsHelper = modalsHelper;
        this.connectionRecoveryHandler = connectionRecoveryHandler;
        this.loggerFactory = loggerFactory;
        this.logger = logger;
    }
    #endregion Constructors

    #region Methods

    #region Public Methods

    /// <summary>
    /// Starts publishing.
    /// </summary>
    public void Publish()
    {
        logger.LogInformation("Start publishing.");

        // Publish and StartStream share this guard and the same scheduling path, so a second start
        // while a session exists only logs.
        if (StreamCancellationTokenSource is not null)
        {
            logger.LogError("Streaming or publishing already started.");
            return;
        }

        // The returned task is discarded. Publish returns before the project check and snapshot
        // reconstruction finish, and exceptions rethrown there do not propagate to this caller.
        _ = ScheduleStreamTask();
    }

    /// <summary>
    /// Cancels publishing.
    /// </summary>
    public void CancelPublish()
    {
        // Cancellation is queued on the old source and then the field is cleared. Tasks already
        // holding its token still see the cancel, and a new session can start at once.
        StreamUtilities.QueueCancel(StreamCancellationTokenSource);
        StreamCancellationTokenSource = null;
    }

    /// <summary>
    /// Starts streaming.
    /// </summary>
    public void StartStream()
    {
        logger.LogInformation("Start streaming.");

        if (StreamCancellationTokenSource is not null)
        {
            logger.LogError("Streaming or publishing already started.");
            return;
        }

        _ = ScheduleStreamTask();
    }

    /// <summary>
    /// Stops streaming.
    /// </summary>
    public void StopStream()
    {
        StreamUtilities.QueueCancel(StreamCancellationTokenSource);
        StreamCancellationTokenSource = null;
    }

    /// <summary>
    /// Adds pending conversions to stream.
    /// </summary>
    /// <param name="rhinoDoc">The Rhino document.</param>
    /// <param name="pendingConversions">The conversions to send.</param>
    public void Stream(RhinoDoc rhinoDoc, IEnumerable<IPendingConversion> pendingConversions, RhinoConversionOptions conversionOptions = null!)
    {
        // Conversions arriving with no live session, or after cancellation, are dropped.
        if (StreamCancellationTokenSource is null || StreamCancellationTokenSource.IsCancellationRequested) return;

        // Incremental tasks keep fingerprint checks on, unlike the initial document task, where
        // ScheduleStreamTask turns them off. When conversionOptions is left null, the callee
        // builds options from the document and the current asset.
        var streamTask = CreateStreamTaskFromPendingConversions(rhinoDoc, pendingConversions, new(CheckFingerprints: true, FingerprintHelper.GetFingerprint()), StreamCancellationTokenSource.Token, conversionOptions);
        _ = streamTaskScheduler.ScheduleTask(streamTask);
    }
    #endregion Public Methods
    #region Internal Methods

    /// <summary>
    /// Builds the task that publishes the whole active document. All work runs synchronously, and
    /// the result is wrapped in an already-completed task. The result records what was created here
    /// so a failed first publish can be undone.
    /// </summary>
    internal Task<RhinoCreateStreamTaskResult> CreateStreamTaskForActiveDoc(
        AssetClearOptions clearOptions,
        FingerprintValidationOptions fingerprintValidationOptions,
        CancellationToken cancellationToken,
        PublishRecoveryOptions? recovery = null)
    {
        recovery ??= PublishRecoveryOptions.Default;
        var rhinoDoc = RhinoDoc.ActiveDoc;
        // Both flags are captured before any state changes, because RestoreInitialState relies on
        // them to reset the document id and the draft selection.
        bool shouldGenerateDocumentId = !streamingState.DocumentId.HasValue;
        bool shouldCreateDocumentAsset = streamingState.GeometryAsset.Id == Guid.Empty;

        if (shouldGenerateDocumentId)
        {
            streamingState.DocumentId = Guid.NewGuid();
            logger.LogInformation("New document id is generated: {DocumentId}", streamingState.DocumentId);
        }

        var documentAssetName = streamingState.GeometryAsset.Name.Trim();
        // An empty GeometryAsset id means no asset exists yet. A fresh model id is minted, and the
        // IsZalsavex2 option selects its form.
        var documentAssetId = shouldCreateDocumentAsset
            ? PersistenceModelIdHelper.NewModelId(optionsMonitor.CurrentValue.IsZalsavex2)
            : streamingState.GeometryAsset.Id;

        var pendingConversions = new List<IPendingConversion>();
        // Delete conversions for plugin-owned objects are put into the list ahead of the
        // document's own conversions.
        if (clearOptions.ClearAsset)
        {
            pendingConversions.AddRange(GetClearConversions(clearOptions));
        }

        var conversionOptions = rhinoDoc.CreateDocumentConversionOptions(
            coreOptions,
            documentAssetId,
            documentAssetName,
            clearOptions.FlatSceneState);

        try
        {
            // A unit change without scaling forces a full update, so unchanged objects are not
            // skipped by the snapshot diff.
            bool forceDocumentUpdate = streamingState.PendingUnscaledUnitChange;
            if (forceDocumentUpdate)
            {
                logger.LogInformation("Forcing full document update because model units changed without scaling.");
            }

            var rhinoExtractingTime = new TimeMeasurement("Document extraction", logger);
            // Diffs the document against the previous snapshot and returns the new snapshot
            // together with the conversions needed to reach it.
            var (updatedDocumentSnapshot, documentPendingConversions) = rhinoDocConverter.ToConversions(
                rhinoDoc,
                streamingState.DocumentSnapshot,
                documentAssetId,
                streamingState.DocumentId!.Value,
                shouldCreateDocumentAsset,
                forceDocumentUpdate,
                documentAssetName,
                conversionOptions,
                cancellationToken);

            rhinoExtractingTime.Dispose();

            pendingConversions.AddRange(documentPendingConversions);
            // The stored snapshot is replaced only when extraction completes. On cancellation the
            // old snapshot stays, and the task below carries only the clear conversions, if any.
            streamingState.DocumentSnapshot = updatedDocumentSnapshot;
        }
        catch (OperationCanceledException)
        {
            //Do nothing.
        }

        var streamTask = CreateStreamTaskFromPendingConversions(rhinoDoc, pendingConversions, fingerprintValidationOptions, cancellationToken, conversionOptions, documentAssetId, documentAssetName);
        var createResult = new RhinoCreateStreamTaskResult(rhinoDoc, shouldCreateDocumentAsset, shouldGenerateDocumentId, clearOptions, documentAssetId, documentAssetName, streamTask);

        // Routes completion through the initial-publish handler. That handler applies selection
        // and rollback logic, then ends by calling StreamTaskFinishedAction with the same recovery
        // options.
        streamTask.FinishedAction = r =>
        {
            StreamTaskInitialPublishFinishedAction(r, createResult, recovery);
        };

        return Task.FromResult(createResult);
    }

    #endregion Internal Methods
    #region Private Methods

    private async Task ScheduleStreamTask(PublishRecoveryOptions? recovery = null)
    {
        recovery ??= PublishRecoveryOptions.Default;
        // A new source is created without cancelling any existing one. Recovery reschedules
        // therefore start a fresh token.
        StreamCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = StreamCancellationTokenSource.Token;
        IStreamTask? streamTask;
        try
        {
            //Create local project if it doesn't exist.
            string? draftName = string.IsNullOrWhiteSpace(streamingState.GeometryAsset.Name) ? null : streamingState.GeometryAsset.Name;
            // Runs with the new session's token through the CancellationToken property. When a
            // project had to be created, the selection becomes a new draft named after the current
            // asset, or unnamed when the name is blank.
            bool createdNewZalsavexProject = await PublishingUtilities.CreateZalsavexProjectIfNotExists(
                () => streamingState.ProjectViewModel.Projects!,
                streamingState,
                transport,
                coreOptions.IsZalsavex2,
                CancellationToken);
            if (createdNewZalsavexProject)
            {
                streamingState.GeometrySelection.Apply(AssetSelectionIntent.NewDraft(draftName));
            }
        }
        catch (Exception ex)
        {
            // A failure recognised as connection loss while streaming ends the attempt quietly
            // after the recovery handler takes over. Any other failure disables both modes,
            // reports the geometry stream as finished and rethrows into the discarded task.
            if (TryHandleConnectionLoss(ex))
            {
                return;
            }

            streamingState.StreamEnabled = false;
            streamingState.PublishEnabled = false;
            streamingState.StreamProgressReporter.ReportStreamFinished(ConversionType.Geometry);
            throw;
        }

        // Fingerprint checking during reconstruction follows the recovery options, so a recovery
        // pass can skip it.
        var fingerprintValidationOptions = new FingerprintValidationOptions(recovery.CheckFingerprints, FingerprintHelper.GetFingerprint());

        RhinoSnapshotRebuilder snapshotRebuilder = new(transport, fingerprintValidationOptions, loggerFactory.CreateLogger<RhinoSnapshotRebuilder>());
        AssetClearOptions clearOptions = new();
        try
        {
            using var snapshotRebuildingTime = new TimeMeasurement("Snapshot reconstruction", logger);

            // A false result from Reconstruct means the remote asset cannot be reused as-is, so
            // the asset is cleared before the document is republished.
            clearOptions.ClearAsset = !await snapshotRebuilder.Reconstruct(streamingState, coreOptions.IsZalsavex2, cancellationToken);
            clearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
            // Needs both the flat scene state and the Zalsavex-side changes gathered during
            // reconstruction, so it can run only after Reconstruct.
            ZalsavexSidePluginChangeHandler.InvalidateModifiedObjectHashes(streamingState, snapshotRebuilder.FlatSceneState, snapshotRebuilder.ZalsavexSideChanges);

        }
        catch (DocumentIdValidationException ex)
        {
            // A document id mismatch asks the user. Accepting replaces clearOptions with one that
            // clears the asset using the rebuilt scene state. Declining disables both modes and
            // rethrows.
            if (!HandleStreamConflictDialog(snapshotRebuilder.FlatSceneState!, ex, out clearOptions))
            {
                streamingState.StreamEnabled = false;
                streamingState.PublishEnabled = false;
                streamingState.StreamProgressReporter.ReportStreamFinished(ConversionType.Geometry);
                throw;
            }
        }
        catch (Exception ex)
        {
            // Unlike the id-conflict case, a general reconstruction failure also calls StopStream,
            // which cancels and drops the session source.
            logger.LogError(ex, "Snapshot reconstruction failed.");
            if (TryHandleConnectionLoss(ex))
            {
                return;
            }

            streamingState.StreamEnabled = false;
            streamingState.PublishEnabled = false;
            streamingState.StreamProgressReporter.ReportStreamFinished(ConversionType.Geometry);
            StopStream();
            throw;
        }

        // An overwrite pass from recovery takes priority over the clear options computed above. It
        // receives the scene state just rebuilt, because the recovery callback created it with an
        // empty one.
        if (recovery.OverwriteOptions is not null)
        {
            recovery.OverwriteOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
            clearOptions = recovery.OverwriteOptions;
        }

        // The rebuilder was given this same options object, so flipping it now affects only the
        // initial document task, which then runs without fingerprint checks.
        fingerprintValidationOptions.CheckFingerprints = false;
        streamTask = (await CreateStreamTaskForActiveDoc(clearOptions, fingerprintValidationOptions, cancellationToken, recovery)).StreamTask;

        // An empty conversion list is not scheduled. The task is completed directly as
        // nothing-to-publish.
        if (!streamTask.PendingConversions.Any())
        {
            streamTask.CompleteNothingToPublish();
        }
        else
        {
            streamTaskScheduler.ScheduleTask(streamTask);
        }
    }

    /// <summary>
    /// Returns true only when the user accepts the conflict dialog. The out value is always
    /// assigned and carries the given scene state, with ClearAsset set only on acceptance.
    /// </summary>
    private bool HandleStreamConflictDialog(
        IEnumerable<DomainObject> flatSceneState,
        AssetValidationException assetValidationException,
        out AssetClearOptions assetClearOptions)
    {
        assetClearOptions = new AssetClearOptions(flatSceneState);
        if (modalsHelper.ShowStreamConflict(assetValidationException))
        {
            assetClearOptions.ClearAsset = true;
            return true;
        }

        logger.LogInformation("Stream conflict declined.");
        return false;
    }

    /// <summary>
    /// Falls back to the current GeometryAsset id and trimmed name when no asset values are passed,
    /// and builds conversion options from those values when none are given.
    /// </summary>
    private DefaultStreamTask CreateStreamTaskFromPendingConversions(
        RhinoDoc rhinoDoc,
        IEnumerable<IPendingConversion> pendingConversions,
        FingerprintValidationOptions fingerprintValidationOptions,
        CancellationToken cancellationToken,
        RhinoConversionOptions? documentConversionOptions = null,
        Guid? documentAssetId = null,
        string? documentAssetName = null)
    {
        var documentAssetIdValue = documentAssetId ?? streamingState.GeometryAsset.Id;
        var documentAssetNameValue = documentAssetName ?? streamingState.GeometryAsset.Name.Trim();
        var conversionOptions = documentConversionOptions ?? rhinoDoc.CreateDocumentConversionOptions(
            coreOptions,
            documentAssetIdValue,
            documentAssetNameValue);

        // Only RhinoConversionBase conversions receive the shared options; other pending
        // conversions keep their own. ToList enumerates a lazy sequence here, before the task is
        // created.
        pendingConversions.OfType<RhinoConversionBase>().ToList().ForEach(pendingConversion => pendingConversion.ConversionOptions = conversionOptions);

        // A missing project throws here rather than producing a task without a target.
        return new DefaultStreamTask(
            streamingState.Project ?? throw new InvalidOperationException("Project is required for publishing."),
            documentAssetIdValue,
            ConversionType.Geometry,
            pendingConversions,
            designAppConverter,
            streamingState.StreamProgressReporter,
            transport,
            s3Transport,
            coreOptions,
            streamingState.DocumentId,
            fingerprintValidationOptions,
            new PluginProgressUpdatesNotificationService(notifications, logger),
            r =>
            {
                // Default completion for incremental tasks. The initial document task overrides it
                // with the initial-publish handler.
                StreamTaskFinishedAction(r);
            },
            loggerFactory.CreateLogger<DefaultStreamTask>(),
            cancellationToken);
    }

    #region Stream Task Finished Handling
    private void StreamTaskInitialPublishFinishedAction(PublishResult result, RhinoCreateStreamTaskResult createStreamTaskResult, PublishRecoveryOptions recovery)
    {
        logger.LogTrace("Initial document stream is finished.");

        // Nothing-to-publish counts as neither failure nor success. It skips both the rollback and
        // the selection update, but still reaches the common handler.
        if (!result.IsSuccess && !result.IsNothingToPublish)
        {
            RestoreInitialState(createStreamTaskResult);
        }
        else if (result.IsSuccess)
        {
            // Selection is updated when this run created the asset, or when the selected asset
            // belongs to another document id, so the selection points at what was just published.
            if (createStreamTaskResult.IsCreateDocumentAsset || streamingState.GeometryAsset.DocumentId != streamingState.DocumentId)
            {
                streamingState.GeometrySelection.Apply(
                    new AssetSelectionIntent(
                        AssetSelectionChangeReason.ProjectState,
                        createStreamTaskResult.DocumentAssetId,
                        createStreamTaskResult.DocumentAssetName,
                        streamingState.DocumentId));
            }

            // Comments are refreshed when the asset was cleared but its comments were kept.
            if (createStreamTaskResult.AssetClearOptions.ClearAsset && !createStreamTaskResult.AssetClearOptions.ClearComments)
            {
                streamingState.UpdateComments(true);
            }
        }

        StreamTaskFinishedAction(result, recovery);
    }

    private void RestoreInitialState(RhinoCreateStreamTaskResult createStreamTaskResult)
    {
        //If we created a new asset, we need to reset the selection to a new draft.
        if (createStreamTaskResult.IsCreateDocumentAsset)
        {
            // A newly minted asset id that never got published is dropped by returning to a new
            // draft with the same name.
            streamingState.GeometrySelection.Apply(AssetSelectionIntent.NewDraft(createStreamTaskResult.DocumentAssetName));
        }

        //If we generated a new document id and failed, we need to reset it.
        if (createStreamTaskResult.IsGenerateDocumentId)
        {
            streamingState.DocumentId = null;
        }
    }

    private void StreamTaskFinishedAction(PublishResult result, PublishRecoveryOptions? recovery = null)
    {
        logger.LogTrace("Stream task finished.");
        // Any finished task ends a resume attempt. The flag is cleared before branching so
        // OnStreamFail can tell a resume failure from a normal one.
        streamingState.IsStreamingResumeInProgress = false;

        // Success and nothing-to-publish both clear the connection-lost flag and PublishEnabled.
        // Only success marks the document modified when storage data must be saved, stores the
        // stream config under the document id, and updates comment targets for unit changes.
        if (result.IsSuccess || result.IsNothingToPublish)
        {
            streamingState.IsConnectionLostDuringStreaming = false;
            if (result.IsSuccess)
            {
                if (streamingState.StorageDataSaveRequired)
                {
                    RhinoDoc.ActiveDoc.Modified = true;
                    streamingState.ProjectViewModel.IsShowSaveRecommendedStatus = true;
                }

                //Because document id may be different, we need to generate new stream properties for given document id.
                ProjectStreamConfig projectStreamConfig = new(streamingState.Project!, streamingState.ProjectBoardId);
                // The cast throws if no document id was ever assigned. After a successful document
                // publish one exists, because CreateStreamTaskForActiveDoc generates it.
                userSettingsSyncManager.AddOrUpdateStreamConfig((Guid)streamingState.DocumentId!, projectStreamConfig);

                var activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc is not null)
                {
                    streamingState.UpdateCommentTargetsForUnitChange(activeDoc);
                }
            }

            streamingState.PublishEnabled = false;
        }
        else if (result.Exception is not null && !result.IsCancelled)
        {
            // A non-cancel failure first tries recovery, such as an overwrite republish. Only when
            // recovery declines does it show the failure path.
            if (!TryRecoverAndRepublish(result.Exception, recovery))
            {
                OnStreamFail(result.Exception);
            }
        }
        else if (result.IsCancelled && streamingState.IsConnectionLostDuringStreaming)
        {
            // A cancel caused by a lost connection leaves StreamEnabled set, so the recovery host
            // can restart streaming later.
            return;
        }
        else
        {
            streamingState.StreamEnabled = false;
            streamingState.PublishEnabled = false;
        }
    }

    private void OnStreamFail(Exception ex)
    {
        // A failure during a resume attempt is ignored here, leaving the outcome to the recovery
        // flow.
        if (streamingState.IsStreamingResumeInProgress)
        {
            return;
        }

        // Connection loss is treated as recoverable only while streaming. A failed one-off publish
        // always falls through to the error dialog and disables both modes.
        if (streamingState.StreamEnabled && connectionRecoveryHandler.ShouldHandleAsConnectionLoss(ex))
        {
            logger.LogError(ex, "Stream failed due to connection loss.");
            connectionRecoveryHandler.HandleConnectionLostDuringStreaming(streamingState);
            StopStream();
            return;
        }

        logger.LogError(ex, "Stream failed.");
        modalsHelper.ShowStreamError(ex);
        streamingState.StreamEnabled = false;
        streamingState.PublishEnabled = false;
    }

    /// <summary>
    /// Returns true only when streaming is enabled and the error is classed as connection loss. It
    /// then clears the resume flag, hands the state to the recovery handler and stops the session,
    /// so callers just return.
    /// </summary>
    private bool TryHandleConnectionLoss(Exception ex)
    {
        if (!streamingState.StreamEnabled || !connectionRecoveryHandler.ShouldHandleAsConnectionLoss(ex))
        {
            return false;
        }

        streamingState.IsStreamingResumeInProgress = false;
        connectionRecoveryHandler.HandleConnectionLostDuringStreaming(streamingState);
        StopStream();
        return true;
    }

    private bool TryRecoverAndRepublish(Exception exception, PublishRecoveryOptions? currentRecovery)
    {
        // The three callbacks passed to TryRecover are the conflict dialog, which turns into an
        // overwrite pass on acceptance, a reschedule of the whole publish with the chosen recovery
        // options, and disabling both modes.
        return PublishRecoveryOptions.TryRecover(
            exception,
            currentRecovery,
            ConversionType.Geometry,
            streamingState.StreamProgressReporter,
            logger,
            asset =>
            {
                // The empty scene state is filled in later by ScheduleStreamTask, once the
                // snapshot has been rebuilt for the overwrite pass.
                return HandleStreamConflictDialog([], asset, out var overwriteOptions)
                    ? PublishRecoveryOptions.OverwritePassWith(overwriteOptions)
                    : null;
            },
            recovery => _ = ScheduleStreamTask(recovery),
            () =>
            {
                streamingState.StreamEnabled = false;
                streamingState.PublishEnabled = false;
            });
    }
    #endregion Stream Task Finished Handling
    #region Clear Conversions

    /// <summary>
    /// Lazy iterator that yields one delete conversion per plugin-owned object found in the scene
    /// state for the current asset. Whether comments count as objects to clear follows
    /// ClearComments. A null scene state yields nothing.
    /// </summary>
    private IEnumerable<IPendingConversion> GetClearConversions(AssetClearOptions assetClearOptions)
    {
        var sceneState = assetClearOptions.FlatSceneState ?? [];
        // Only the IsZalsavex2 path needs a parent model reference on each delete. Otherwise none is
        // passed.
        var parentModel = coreOptions.IsZalsavex2
            ? new DomainDocumentAssetReference()
            {
                Target = new DomainThreeDModelDynamicAsset()
                {
                    ObjectId = streamingState.GeometryAsset.Id,
                    IsModel = true,
                    Name = streamingState.GeometryAsset.Name
                }
            }
            : null;

        foreach (var ownedObject in PluginOwnedEntityHelper.GetPluginOwnedObjectsToClear(
            sceneState,
            streamingState.GeometryAsset.Id,
            assetClearOptions.ClearComments))
        {
            // Every delete targets the current GeometryAsset id, read when the sequence is
            // enumerated, not the asset id computed in CreateStreamTaskForActiveDoc.
            yield return new ZalsavexDeletedObjectConversion(
                ownedObject.ObjectId,
                streamingState.GeometryAsset.Id,
                "",
                "",
                true,
                false,
                parentModel,
                null);
        }
    }
    #endregion Clear Conversions
    #endregion Private Methods
    #endregion Methods
}
