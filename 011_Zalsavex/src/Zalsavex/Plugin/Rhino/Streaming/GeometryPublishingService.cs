/*
 * Publishes the active Rhino document's geometry to a backend asset, either once or as a live
 * stream, and recovers from edit conflicts and dropped connections. Publish and StartStream both
 * run ScheduleStreamTask. That method makes sure a project exists, rebuilds the remote snapshot,
 * works out what to clear, and extracts the document through CreateStreamTaskForActiveDoc before
 * handing the task to the scheduler. While a session is live, later changes arrive through Stream.
 * Finish callbacks update the shared RhinoStreamingState: they commit or roll back the asset
 * selection and document id, save the stream config, or switch streaming off.
 * RhinoStreamRecoveryHost lets shared recovery code stop and restart this service's stream.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Snapshots;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Streaming.Results;
using Zalsavex.Plugin.UI.Utilities;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorePublishRecoveryOptions = Zalsavex.Plugin.Core.Streaming.PublishRecoveryOptions;
using CoreFingerprintValidationOptions = Zalsavex.Plugin.Core.Streaming.FingerprintValidationOptions;

namespace Zalsavex.Plugin.Rhino.Streaming
{
    /// <summary>
    /// Handles publishing and live streaming of Rhino documents and objects.
    /// </summary>
    internal partial class GeometryPublishingService
    {
        // Dependency injection services.
        private readonly RhinoStreamingState streamingState;
        private readonly RhinoDocConverter rhinoDocConverter;
        private readonly Core.Conversions.DesignAppConverter designAppConverter;
        private readonly StreamTaskScheduler streamTaskScheduler;
        private readonly IUserSettingsSyncManager userSettingsSyncManager;
        private readonly Core.Transport.IS3Transport s3Transport;
        private readonly Core.Transport.ITransport transport;
        private readonly Core.IBackendNotificationService notifications;
        /// <summary>
        /// Read through coreOptions on every access, so option changes made while the service is
        /// alive are picked up on the next publish step.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
        private readonly ModalsHelper modalsHelper;
        private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<GeometryPublishingService> logger;

        /// <summary>
        /// Null means no session is running. Publish and StartStream refuse to start while it is
        /// set, and Stream drops changes while it is null or cancelled.
        /// </summary>
        public CancellationTokenSource StreamCancellationTokenSource;

        private CorePluginOptions coreOptions => optionsMonitor.CurrentValue;
        /// <summary>
        /// Throws when no session has started. ScheduleStreamTask creates the source before its
        /// first use of this property.
        /// </summary>
        public CancellationToken CancellationToken => (StreamCancellationTokenSource ?? throw new InvalidOperationException("Streaming or publishing not started.")).Token;

        public GeometryPublishingService(
            RhinoStreamingState streamingState,
            RhinoDocConverter rhinoDocConverter,
            Core.Conversions.DesignAppConverter designAppConverter,
            StreamTaskScheduler streamTaskScheduler,
            IUserSettingsSyncManager userSettingsSyncManager,
            Core.Transport.IS3Transport s3Transport,
            Core.Transport.ITransport transport,
            Core.IBackendNotificationService notifications,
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

        /// <summary>
        /// Identical to StartStream apart from the log text. The returned task is discarded, so
        /// this call returns at the first await, and any exception rethrown later stays on that
        /// task.
        /// </summary>
        public void Publish()
        {
            logger.LogInformation("Start publishing.");
            if (StreamCancellationTokenSource != null)
            {
                logger.LogError("Streaming or publishing already started.");
                return;
            }
            _ = ScheduleStreamTask();
        }

        /// <summary>
        /// The field is cleared as soon as the cancel is queued, so a new session can start before
        /// the old task has seen the cancellation.
        /// </summary>
        public void CancelPublish()
        {
            StreamUtilities.QueueCancel(StreamCancellationTokenSource);
            StreamCancellationTokenSource = null;
        }

        public void StartStream()
        {
            logger.LogInformation("Start streaming.");
            if (StreamCancellationTokenSource != null)
            {
                logger.LogError("Streaming or publishing already started.");
                return;
            }
            _ = ScheduleStreamTask();
        }

        /// <summary>
        /// Also called by the connection-loss paths, so that a dropped connection ends the session
        /// the same way a user stop does.
        /// </summary>
        public void StopStream()
        {
            StreamUtilities.QueueCancel(StreamCancellationTokenSource);
            StreamCancellationTokenSource = null;
        }

        /// <summary>
        /// Sends incremental changes for a live session. Fingerprint checks are always on here,
        /// unlike the initial publish, which turns them off.
        /// </summary>
        public void Stream(global::Rhino.RhinoDoc rhinoDoc, IEnumerable<IPendingConversion> pendingConversions, RhinoConversionOptions conversionOptions = null)
        {
            // Changes that arrive before a session starts or after it stops are dropped silently.
            if (StreamCancellationTokenSource == null
                || StreamCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            var streamTask = CreateStreamTaskFromPendingConversions(
                rhinoDoc,
                pendingConversions,
                new CoreFingerprintValidationOptions(checkFingerprints: true, FingerprintHelper.GetFingerprint()),
                StreamCancellationTokenSource.Token,
                conversionOptions);
            // Uses the session token, so stopping the stream also cancels work already queued
            // here.
            streamTaskScheduler.ScheduleTask(streamTask);
        }

        /// <summary>
        /// Creates and configures a stream task for the currently active Rhino document, capturing the current geometry state.
        /// </summary>
        /// <remarks>The returned stream task is scheduled for execution by the caller.</remarks>
        internal Task<RhinoCreateStreamTaskResult> CreateStreamTaskForActiveDoc(
            AssetClearOptions clearOptions,
            CoreFingerprintValidationOptions fingerprintValidationOptions,
            CancellationToken cancellationToken,
            CorePublishRecoveryOptions recovery = null)
        {
            // Recovery defaults are used when the caller passes none, so the finish handler always
            // receives a non-null value.
            recovery ??= CorePublishRecoveryOptions.Default;

            var rhinoDoc = global::Rhino.RhinoDoc.ActiveDoc;
            // Both flags are recorded before any state changes, so RestoreInitialState can undo
            // only what this call created. A missing document id and an empty asset id each mark
            // something that is generated here.
            bool isGenerateDocumentId = !streamingState.DocumentId.HasValue;
            bool isCreateDocumentAsset = streamingState.GeometryAsset.Id == Guid.Empty;

            if (isGenerateDocumentId)
            {
                streamingState.DocumentId = Guid.NewGuid();
                logger.LogInformation("New document id is generated: {DocumentId}", streamingState.DocumentId);
            }

            var assetName = streamingState.GeometryAsset.Name.Trim();
            // A new asset gets a fresh id from PersistenceModelIdHelper, which depends on the
            // IsZalsavex2 flag. An existing asset keeps its id, so the extracted conversions
            // update it in place.
            var documentAssetId = isCreateDocumentAsset ? PersistenceModelIdHelper.NewModelId(optionsMonitor.CurrentValue.IsZalsavex2) : streamingState.GeometryAsset.Id;
            var pendingConversions = new List<IPendingConversion>();
            // Clear deletions are added to the list before the extracted conversions, so the
            // remote objects are removed in the same task that uploads the document again.
            if (clearOptions.ClearAsset)
            {
                pendingConversions.AddRange(GetClearConversions(clearOptions));
            }

            // The previous snapshot is the baseline given to the converter. It is replaced only
            // when extraction completes, so a cancelled extraction leaves the old baseline in
            // place.
            var snapshot = streamingState.DocumentSnapshot;
            RhinoConversionOptions conversionOptions = rhinoDoc.CreateDocumentConversionOptions(coreOptions, documentAssetId, assetName, clearOptions.FlatSceneState);
            // Cancellation during extraction is swallowed. A task is still built from whatever
            // clear conversions were already collected.
            try
            {
                // An unscaled change of units forces every object to be sent again, not only the
                // changed ones.
                bool forceFullUpdate = streamingState.PendingUnscaledUnitChange;
                if (forceFullUpdate)
                {
                    logger.LogInformation("Forcing full document update because model units changed without scaling.");
                }

                using (new TimeMeasurement("Document extraction", logger))
                {
                    // DocumentId.Value cannot be null here, because a missing id was generated
                    // above.
                    var (newSnapshot, conversion) = rhinoDocConverter.ToConversions(rhinoDoc, snapshot, documentAssetId, streamingState.DocumentId.Value, isCreateDocumentAsset, forceFullUpdate, assetName, conversionOptions, cancellationToken);
                    pendingConversions.AddRange(conversion);
                    streamingState.DocumentSnapshot = newSnapshot;
                }
            }
            catch (OperationCanceledException) { }


            var streamTask = CreateStreamTaskFromPendingConversions(
                rhinoDoc,
                pendingConversions,
                fingerprintValidationOptions,
                cancellationToken,
                conversionOptions,
                documentAssetId,
                assetName);

            // Captures the flags and ids that the finish handler needs to either commit the asset
            // selection or roll it back.
            var createResult = new RhinoCreateStreamTaskResult(rhinoDoc, isCreateDocumentAsset, isGenerateDocumentId, clearOptions, documentAssetId, assetName, streamTask);

            // Replaces the task's finish action with the initial-publish handler. That handler
            // passes the same recovery options on, so a retry keeps the options of the pass that
            // failed.
            streamTask.FinishedAction = (PublishResult r) => StreamTaskInitialPublishFinishedAction(r, createResult, recovery);

            // All the work is synchronous; the result is wrapped only to match the async
            // signature.
            return Task.FromResult(createResult);
        }

        /// <summary>
        /// Runs the start pipeline: project check, snapshot rebuild, clear decision, extraction,
        /// then scheduling. Each failure path either hands off to connection recovery or switches
        /// both streaming flags off.
        /// </summary>
        private async Task ScheduleStreamTask(CorePublishRecoveryOptions recovery = null)
        {
            recovery ??= CorePublishRecoveryOptions.Default;
            // Must be set before the project check, because the CancellationToken property read
            // there throws when the source is null.
            StreamCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = StreamCancellationTokenSource.Token;
            IStreamTask streamTask;

            try
            {
                // A blank or whitespace name becomes null, so the new draft created below gets no
                // name.
                var assetName = string.IsNullOrWhiteSpace(streamingState.GeometryAsset.Name) ? null : streamingState.GeometryAsset.Name;
                // When a project had to be created, the asset selection is reset to a new draft.
                if (await PublishingUtilities.CreateZalsavexProjectIfNotExists(() => streamingState.ProjectViewModel.Projects, streamingState, transport, coreOptions.IsZalsavex2, CancellationToken))
                {
                    streamingState.GeometrySelection.Apply(AssetSelectionIntent.NewDraft(assetName, AssetSelectionChangeReason.UserNewDraft));
                }
            }
            catch (Exception ex)
            {
                // A connection loss during an active stream stops it and returns quietly. Any
                // other error switches publishing off, ends the progress report and is rethrown.
                if (TryHandleConnectionLoss(ex))
                {
                    return;
                }

                streamingState.StreamEnabled = false;
                streamingState.PublishEnabled = false;
                streamingState.StreamProgressReporter.ReportStreamFinished(Core.ConversionType.General);
                throw;
            }

            // The same options value goes to the rebuilder with the recovery's fingerprint
            // setting, and then to the extracted stream task after its flag is turned off below.
            var fingerprintValidationOptions = new CoreFingerprintValidationOptions(recovery.CheckFingerprints, FingerprintHelper.GetFingerprint());
            var rebuilder = new RhinoSnapshotRebuilder(transport, fingerprintValidationOptions, loggerFactory.CreateLogger<RhinoSnapshotRebuilder>());
            var clearOptions = new AssetClearOptions();
            try
            {
                using (new TimeMeasurement("Snapshot reconstruction", logger))
                {
                    // The rebuilder reports whether the asset is new. An existing asset gets
                    // ClearAsset set, so its plugin-owned remote objects are deleted before the
                    // full upload. The rebuilt scene and remote-side changes are also passed to
                    // ZalsavexSidePluginChangeHandler.
                    bool isNewAsset = await rebuilder.Reconstruct(streamingState, coreOptions.IsZalsavex2, cancellationToken);
                    clearOptions.ClearAsset = !isNewAsset;
                    clearOptions.FlatSceneState = rebuilder.FlatSceneState;
                    ZalsavexSidePluginChangeHandler.InvalidateModifiedObjectHashes(streamingState, rebuilder.FlatSceneState, rebuilder.ZalsavexSideChanges);
                }
            }
            catch (DocumentIdValidationException assetValidationException)
            {
                // A document id mismatch asks the user whether to overwrite. Accepting yields
                // options that clear the rebuilt scene. Declining switches publishing off and
                // rethrows.
                if (!HandleStreamConflictDialog(rebuilder.FlatSceneState, assetValidationException, out clearOptions))
                {
                    streamingState.StreamEnabled = false;
                    streamingState.PublishEnabled = false;
                    streamingState.StreamProgressReporter.ReportStreamFinished(Core.ConversionType.General);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any other reconstruction error is logged first and then handled like a failed
                // project check.
                logger.LogError(ex, "Snapshot reconstruction failed.");
                if (TryHandleConnectionLoss(ex))
                {
                    return;
                }

                streamingState.StreamEnabled = false;
                streamingState.PublishEnabled = false;
                streamingState.StreamProgressReporter.ReportStreamFinished(Core.ConversionType.General);
                throw;
            }

            // During a recovery overwrite pass, the recovery's options replace the clear decision.
            // They are given the freshly rebuilt scene, so the clear targets the objects currently
            // on the remote asset.
            if (recovery.OverwriteOptions != null)
            {
                recovery.OverwriteOptions.FlatSceneState = rebuilder.FlatSceneState;
                clearOptions = recovery.OverwriteOptions;
            }

            // Fingerprints are checked only while the snapshot is rebuilt; the full upload that
            // follows runs without them.
            fingerprintValidationOptions.CheckFingerprints = false;

            streamTask = (await CreateStreamTaskForActiveDoc(clearOptions, fingerprintValidationOptions, cancellationToken, recovery)).StreamTask;
            // An empty task is completed as nothing to publish and is not scheduled.
            if (!streamTask.PendingConversions.Any())
            {
                streamTask.CompleteNothingToPublish();
                return;
            }

            streamTaskScheduler.ScheduleTask(streamTask);
        }

        /// <summary>
        /// Always returns options that carry the given scene. ClearAsset is set only when the user
        /// accepts the modal, and the return value reports that choice.
        /// </summary>
        private bool HandleStreamConflictDialog(IEnumerable<DomainObject> flatSceneState, AssetValidationException assetValidationException, out AssetClearOptions assetClearOptions)
        {
            assetClearOptions = new AssetClearOptions(flatSceneState);

            // modal dialog box
            if (modalsHelper.ShowStreamConflict(assetValidationException))
            {
                assetClearOptions.ClearAsset = true;
                return true;
            }
            else
            {
                logger.LogInformation("Stream conflict declined.");
                return false;
            }
        }

        /// <summary>
        /// A failure that is not a nothing-to-publish result rolls back generated ids. A success
        /// commits the asset selection when the asset is new or the selected asset belongs to a
        /// different document id. Every outcome then runs the common finish handling.
        /// </summary>
        private void StreamTaskInitialPublishFinishedAction(PublishResult result, RhinoCreateStreamTaskResult createStreamTaskResult, CorePublishRecoveryOptions recovery)
        {
            logger.LogTrace("Initial document stream is finished.");

            if (!result.IsSuccess && !result.IsNothingToPublish)
            {
                RestoreInitialState(createStreamTaskResult);
            }
            else if (result.IsSuccess)
            {
                if (createStreamTaskResult.IsCreateDocumentAsset || streamingState.GeometryAsset.DocumentId != streamingState.DocumentId)
                {
                    streamingState.GeometrySelection.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.PublishCommitted, createStreamTaskResult.DocumentAssetId, createStreamTaskResult.DocumentAssetName, streamingState.DocumentId, null));
                }

                // When the asset was cleared but its comments were kept, the comments are
                // refreshed so they match the republished objects.
                if (createStreamTaskResult.AssetClearOptions.ClearAsset && !createStreamTaskResult.AssetClearOptions.ClearComments)
                {
                    streamingState.UpdateComments(true);
                }
            }
            StreamTaskFinishedAction(result, recovery);
        }

        /// <summary>
        /// Undoes only what CreateStreamTaskForActiveDoc generated. A new asset goes back to a
        /// named draft, and a generated document id is cleared so the next attempt makes a fresh
        /// one.
        /// </summary>
        private void RestoreInitialState(RhinoCreateStreamTaskResult createStreamTaskResult)
        {
            if (createStreamTaskResult.IsCreateDocumentAsset)
            {
                streamingState.GeometrySelection.Apply(AssetSelectionIntent.NewDraft(createStreamTaskResult.DocumentAssetName, AssetSelectionChangeReason.UserNewDraft));
            }

            if (createStreamTaskResult.IsGenerateDocumentId)
            {
                streamingState.DocumentId = null;
            }
        }

        /// <summary>
        /// Success and nothing-to-publish clear the connection-lost flag. An uncancelled failure
        /// tries recovery first and falls back to OnStreamFail. A cancellation caused by a lost
        /// connection keeps streaming enabled, and any other cancellation switches it off.
        /// </summary>
        private void StreamTaskFinishedAction(PublishResult result, CorePublishRecoveryOptions recovery = null)
        {
            logger.LogTrace("Stream task finished.");

            streamingState.IsStreamingResumeInProgress = false;

            if (result.IsSuccess || result.IsNothingToPublish)
            {
                streamingState.IsConnectionLostDuringStreaming = false;

                if (result.IsSuccess)
                {
                    // Marks the Rhino document as modified when plugin data must be stored in the
                    // file, so the user is prompted to save it.
                    if (streamingState.StorageDataSaveRequired)
                    {
                        global::Rhino.RhinoDoc.ActiveDoc.Modified = true;
                        streamingState.ProjectViewModel.IsShowSaveRecommendedStatus = true;
                    }

                    // The stream config is keyed by document id. On success it is set, because a
                    // rollback that clears it only happens on failure.
                    var projectStreamConfig = new ProjectStreamConfig(streamingState.Project, streamingState.ProjectBoardId);
                    userSettingsSyncManager.AddOrUpdateStreamConfig(
                        streamingState.DocumentId!.Value,
                        projectStreamConfig);

                    var rhinoDoc = global::Rhino.RhinoDoc.ActiveDoc;
                    if (rhinoDoc is not null)
                    {
                        streamingState.UpdateCommentTargetsForUnitChange(rhinoDoc);
                    }
                }

                // Only PublishEnabled is cleared. StreamEnabled keeps its value, so a live stream
                // continues after its initial publish.
                streamingState.PublishEnabled = false;
            }
            else
            {
                var exception = result.Exception;
                if (exception != null && !result.IsCancelled)
                {
                    if (!TryRecoverAndRepublish(exception, recovery))
                    {
                        OnStreamFail(exception);
                    }
                }
                else if (result.IsCancelled && streamingState.IsConnectionLostDuringStreaming)
                {
                    // Keep streaming enabled while waiting for connection recovery.
                }
                else
                {
                    streamingState.StreamEnabled = false;
                    streamingState.PublishEnabled = false;
                }
            }
        }


        /// <summary>
        /// Does nothing while a resume is in progress. A connection loss is handed to the recovery
        /// handler only while streaming is enabled; any other failure shows an error dialog and
        /// switches publishing off.
        /// </summary>
        private void OnStreamFail(Exception ex)
        {
            if (streamingState.IsStreamingResumeInProgress)
            {
                return;
            }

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
        /// Unlike OnStreamFail, this clears the resume flag before handing off. It is used for
        /// exceptions thrown while a stream is being started rather than for a finished task's
        /// result.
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

        /// <summary>
        /// The conflict callback returns null when the user declines, and OverwritePassWith builds
        /// the retry options when the user accepts. Retries go back through ScheduleStreamTask with
        /// the new options. A false result sends the caller on to OnStreamFail.
        /// </summary>
        private bool TryRecoverAndRepublish(Exception exception, CorePublishRecoveryOptions currentRecovery)
        {
            return CorePublishRecoveryOptions.TryRecover(
                exception,
                currentRecovery,
                ConversionType.General,
                streamingState.StreamProgressReporter,
                logger,
                asset =>
                {
                    // An empty scene is passed here; during a recovery overwrite pass
                    // ScheduleStreamTask attaches the rebuilt scene to the overwrite options.
                    if (!HandleStreamConflictDialog(Enumerable.Empty<DomainObject>(), asset, out var assetClearOptions))
                    {
                        return null;
                    }

                    return CorePublishRecoveryOptions.OverwritePassWith(assetClearOptions);
                },
                recovery => ScheduleStreamTask(recovery),
                () =>
                {
                    streamingState.StreamEnabled = false;
                    streamingState.PublishEnabled = false;
                });
        }

        /// <summary>
        /// An iterator, so nothing runs until the caller enumerates it. It reads the asset id and
        /// name from the state at that time.
        /// </summary>
        private IEnumerable<IPendingConversion> GetClearConversions(AssetClearOptions assetClearOptions)
        {
            // A missing scene is treated as empty.
            var sceneState = assetClearOptions.FlatSceneState ?? Enumerable.Empty<DomainObject>();

            // Only the Zalsavex2 backend expects deletions to name their parent model asset;
            // otherwise no parent reference is sent.
            var parentModel = coreOptions.IsZalsavex2
                ? new DomainDocumentAssetReference
                {
                    Target = new DomainThreeDModelDynamicAsset
                    {
                        ObjectId = streamingState.GeometryAsset.Id,
                        IsModel = true,
                        Name = streamingState.GeometryAsset.Name
                    }
                }
            : null;

            // Which objects are plugin-owned, and whether comments are included, is decided by
            // PluginOwnedEntityHelper using the current asset id and the ClearComments flag.
            foreach (var domainObject in PluginOwnedEntityHelper.GetPluginOwnedObjectsToClear(
                sceneState,
                streamingState.GeometryAsset.Id,
                assetClearOptions.ClearComments))
            {
                // Deletions are marked as an asset clear and not as design-app objects, so the clear
                // pass does not leave its own records on the asset.
                yield return new ZalsavexDeletedObjectConversion(
                    domainObject.ObjectId,
                    streamingState.GeometryAsset.Id,
                    "",
                    "",
                    isAssetClear: true,
                    isDesignAppObject: false,
                    parentModel: parentModel);
            }
        }

    }

    /// <summary>
    /// Restarts streaming for the currently active Rhino document through the shared stream-recovery host.
    /// </summary>
    internal sealed class RhinoStreamRecoveryHost : Core.Streaming.IStreamRecoveryHost
    {
        /// <summary>
        /// Wraps a single stream state. Each method ignores the state argument it receives and acts
        /// on this one.
        /// </summary>
        private readonly RhinoStreamingState streamingState;
        private readonly GeometryPublishingService geometryPublishingService;

        public RhinoStreamRecoveryHost(
            RhinoStreamingState streamingState,
            GeometryPublishingService geometryPublishingService)
        {
            this.streamingState = streamingState.ThrowIfNull(nameof(streamingState));
            this.geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
        }

        public IEnumerable<StreamingState> GetStreamStates() => [streamingState];

        public void StopStream(StreamingState state)
        {
            geometryPublishingService.StopStream();
        }

        /// <summary>
        /// Returns without starting anything when no Rhino document is open. Otherwise it reports
        /// the start and calls StartStream, which does nothing if a session is still set. The task
        /// completes at once, while the stream setup runs on in the background.
        /// </summary>
        public Task RestartStreamAsync(StreamingState state)
        {
            if (global::Rhino.RhinoDoc.ActiveDoc is null)
            {
                return Task.CompletedTask;
            }

            streamingState.StreamProgressReporter.ReportStartingStreaming(ConversionType.General);
            geometryPublishingService.StartStream();
            return Task.CompletedTask;
        }
    }
}
