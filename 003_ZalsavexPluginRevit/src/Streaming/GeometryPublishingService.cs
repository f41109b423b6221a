/*
 * Turns a Revit document's geometry into stream tasks and hands them to the scheduler, either as a
 * full publish or as an incremental delta. Publish first ensures the project exists, then asks
 * CreatePublishTask for a task and schedules it only when it has pending conversions. Stream
 * reacts to added, modified and deleted element ids, and under IsZalsavex2 also to unit or
 * true-north changes in the host or its links. It extracts a pending session and builds a delta
 * task whose FinishedAction either commits that session or folds the ids back into
 * ModifiedElements. StreamFinished then routes the result to success bookkeeping, recovery with a
 * republish, or failure handling, all through the shared DocumentState.
 */
using System;
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.UI.Utilities;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable AccessToDisposedClosure

namespace Zalsavex.Plugin.Revit.Streaming
{
    internal partial class GeometryPublishingService
    {
        private readonly GeometryCollectingService collectingService;
        private readonly ElementFilterProvider elementFilterProvider;
        private readonly GeometryStreamTaskFactory streamTaskFactory;
        private readonly StreamTaskScheduler streamTaskScheduler;
        /// <summary>
        /// Optional, so every use goes through the null-conditional operator.
        /// </summary>
        private readonly PerfTracer perfTracer;
        private readonly ILogger<GeometryPublishingService> logger;
        private readonly IUserSettingsSyncManager userSettingsSyncManager;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly ModalsHelper modalsHelper;
        private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
        private readonly IProjectAssetsService projectAssetsService;

        public GeometryPublishingService(GeometryCollectingService collectingService,
            ElementFilterProvider elementFilterProvider,
            GeometryStreamTaskFactory streamTaskFactory,
            StreamTaskScheduler streamTaskScheduler,
            ILogger<GeometryPublishingService> logger,
            IUserSettingsSyncManager userSettingsSyncManager,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ModalsHelper modalsHelper,
            StreamConnectionRecoveryHandler connectionRecoveryHandler,
            IProjectAssetsService projectAssetsService,
            PerfTracer perfTracer = null)
        {
            this.collectingService = collectingService;
            this.elementFilterProvider = elementFilterProvider;
            this.streamTaskFactory = streamTaskFactory;
            this.streamTaskScheduler = streamTaskScheduler;
            this.perfTracer = perfTracer;
            this.logger = logger;
            // Only these five dependencies are null-checked; the first five, and the optional
            // tracer, are stored as given.
            this.userSettingsSyncManager = userSettingsSyncManager.ThrowIfNull(nameof(userSettingsSyncManager));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.connectionRecoveryHandler = connectionRecoveryHandler.ThrowIfNull(nameof(connectionRecoveryHandler));
            this.projectAssetsService = projectAssetsService.ThrowIfNull(nameof(projectAssetsService));
        }

        /// <summary>
        /// Returns as soon as the task is scheduled, not when it finishes. Callers observe
        /// completion through the returned IStreamTask.
        /// </summary>
        public async Task<IStreamTask> Publish(DocumentState state, CancellationToken cancellationToken,
            bool streaming = true, PublishRecoveryOptions recovery = null)
        {
            // The project must exist before the task is created, because task creation works
            // against that project.
            await state.CreateZalsavexProjectIfNotExists(coreOptionsMonitor.CurrentValue.IsZalsavex2, cancellationToken);

            var creationTaskResult = await CreatePublishTask(state, cancellationToken, streaming, recovery);

            var task = creationTaskResult.StreamTask;
            // An empty task is completed in place and never reaches the scheduler, so no
            // conversion work is queued for it.
            if (!task.PendingConversions.Any())
            {
                task.CompleteNothingToPublish();
                return task;
            }

            streamTaskScheduler.ScheduleTask(task);
            return task;
        }

        public async Task StartStream(DocumentState state, CancellationToken cancellationToken)
        {
            // Each stream start opens a fresh tracing session, and StopStream does the same.
            // Timings from separate runs therefore stay apart.
            perfTracer?.StartNewSession();
            // The scope closes once Publish returns, which measures setup and scheduling but not
            // the scheduled task itself.
            using var _ = perfTracer?.Scope("GeometryPublishingService.StartStream");

            await Publish(state, cancellationToken);
        }

        /// <summary>
        /// Ignored unless streaming is on, a committed session exists and the connection is not
        /// marked lost. With no work, it returns without logging or tracing.
        /// </summary>
        public void Stream(DocumentState state, HashSet<ElementId> addedIds, HashSet<ElementId> modifiedIds,
            HashSet<ElementId> deletedIds, CancellationToken cancellationToken)
        {
            if (!state.StreamEnabled || state.ModelData.StreamSession == null || state.IsConnectionLostDuringStreaming)
            {
                return;
            }

            // A pending session holds the newest extracted state that has not been committed yet,
            // so it is compared in preference to the committed one.
            var session = state.ModelData.PendingStreamSession ?? state.ModelData.StreamSession;

            var unitsChanged = false;
            var angleChanged = false;
            // Unit and north checks apply only under IsZalsavex2. Otherwise only the id sets can
            // trigger a delta.
            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                if (session?.ModelUnitSettings != null)
                {
                    // Comparing with != true makes a null result count as a change. This applies
                    // only when a unit check actually runs.
                    unitsChanged = session.ModelUnitSettings?.Equals(RevitModelUnitSettingsMapper.FromDocument(state.Document)) != true;
                    if (!unitsChanged)
                    {
                        foreach (var link in session.Links)
                        {
                            // A link whose stored unit settings are null is treated as changed,
                            // because the comparison yields null and null is not true.
                            if (link.Value.ModelUnitSettings?.Equals(RevitModelUnitSettingsMapper.FromDocument(link.Value.Document)) != true)
                            {
                                unitsChanged = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (coreOptionsMonitor.CurrentValue.IsZalsavex2 && session != null)
            {
                // The angles are compared with a 1e-10 tolerance, so tiny floating-point noise
                // does not trigger a delta. The first differing link stops the scan.
                angleChanged = !session.AngleToTrueNorth.IsEqualTo(state.Document.GetAngleToTrueNorth(), 1e-10);
                if (!angleChanged)
                {
                    foreach (var link in session.Links)
                    {
                        if (!link.Value.AngleToTrueNorth.IsEqualTo(link.Value.Document.GetAngleToTrueNorth(), 1e-10))
                        {
                            angleChanged = true;
                            break;
                        }
                    }
                }
            }

            // The method proceeds if any id set is non-empty or either check flagged a change. For
            // example, a sole angle change with empty id sets still produces a delta task.
            if (addedIds.Count == 0 && modifiedIds.Count == 0 && deletedIds.Count == 0 && !unitsChanged && !angleChanged)
            {
                return;
            }

            using var _ = perfTracer?.Scope("GeometryPublishingService.Stream");
            logger.LogInformation(
                "Stream delta: added {AddedCount}, modified {ModifiedCount}, deleted {DeletedCount}, unitsChanged={UnitsChanged}, orientationChanged={OrientationChanged}.",
                addedIds.Count, modifiedIds.Count, deletedIds.Count, unitsChanged, angleChanged);

            // This is the same baseline chosen for the checks above. Each delta is therefore
            // extracted relative to the last extraction, even if that extraction is still
            // uncommitted.
            var previousSession = state.ModelData.PendingStreamSession ?? state.ModelData.StreamSession;
            var elementsFilter = elementFilterProvider.ElementsFilter;
            var (pendingSession, categoriesStateDiff) = collectingService.ExtractDelta(previousSession, state, elementsFilter, addedIds,
                modifiedIds, deletedIds, cancellationToken);
            // The pending session is stored before the task runs. A following Stream call then
            // builds on it instead of re-sending the same changes.
            state.ModelData.PendingStreamSession = pendingSession;

            // Fingerprint checking is turned off for delta tasks.
            var fingerprints = new FingerprintValidationOptions(false, FingerprintHelper.GetFingerprint());
            var options = new StreamTaskDeltaCreationOptions(pendingSession, previousSession, state, fingerprints,
                elementsFilter, modifiedIds.ToImmutableHashSet(), categoriesStateDiff);

            var creationResult = streamTaskFactory.CreateForDelta(options, cancellationToken);
            // Runs after the delta task ends. It must release the cached Revit elements whatever
            // the outcome.
            creationResult.StreamTask.FinishedAction = r =>
            {
                // Clear element cache to free references to Revit API objects
                creationResult.DocumentNode.ClearElementCache();

                if (r.IsSuccess || r.IsNothingToPublish)
                {
                    // Only a successful or empty result promotes the extracted node to the
                    // committed session.
                    state.ModelData.StreamSession = creationResult.DocumentNode;
                }
                else if (state.StreamEnabled)
                {
                    // On failure while streaming is still on, all three id sets go back into
                    // ModifiedElements. Their changes are kept for a later attempt rather than
                    // lost.
                    state.ModelData.ModifiedElements.UnionWith(addedIds);
                    state.ModelData.ModifiedElements.UnionWith(modifiedIds);
                    state.ModelData.ModifiedElements.UnionWith(deletedIds);
                }

                // No recovery options are passed, so any recovery starts from the first pass.
                StreamFinished(state, r, creationResult.CreationContext, null);
            };

            streamTaskScheduler.ScheduleTask(creationResult.StreamTask);
        }

        /// <summary>
        /// Clearing both sessions makes any later Stream call return at its first guard. Queuing
        /// cancellation stops work already in flight.
        /// </summary>
        public void StopStream(DocumentState state)
        {
            perfTracer?.StartNewSession();

            state.ModelData.StreamSession = null;
            state.ModelData.PendingStreamSession = null;

            state.CancellationTokenSource.QueueCancel(logger);
        }

        /// <summary>
        /// Merges two id sources: legacy linked node ids, mapped through ForModelAsset, and ids of
        /// project assets whose document id matches a linked document, excluding the host asset.
        /// Distinct removes overlaps between the two.
        /// </summary>
        private async Task<IReadOnlyCollection<Guid>> GetLinkedModelIds(DomainProject project, RevitMainDocumentNode documentNode,
            Guid hostAssetId, CancellationToken cancellationToken)
        {
            var linkedNodeIds = FlatSceneStateDiffer.CollectLegacyLinkedModelIds(documentNode, hostAssetId)
                .Select(id => PersistenceModelIdHelper.ForModelAsset(id, true));
            var documentIds = FlatSceneStateDiffer.CollectLinkedDocumentIds(documentNode, project.ProjectGuid ?? Guid.Empty);
            // With no linked document ids there is nothing to match against assets, so the asset
            // lookup and refresh are skipped.
            if (documentIds.Count == 0)
            {
                return linkedNodeIds.ToList();
            }

            var assets = projectAssetsService.GetCurrent(project);
            if (assets == null)
            {
                // A missing asset list triggers exactly one refresh. If it is still null
                // afterwards, only the legacy ids are returned.
                await projectAssetsService.TryRefreshAsync(project, RefreshTrigger.Publish, cancellationToken);
                assets = projectAssetsService.GetCurrent(project);
            }

            return (assets?.Assets ?? Enumerable.Empty<DomainThreeDModelDynamicAsset>())
                .Where(asset => asset.ObjectId != hostAssetId && documentIds.Contains(asset.GetDocumentId()))
                .Select(asset => asset.ObjectId)
                .Concat(linkedNodeIds)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Reuses a stored document id only when it is present, non-empty, different from the
        /// current one, and known to the target asset. In that case no new document id is created.
        /// </summary>
        private static void KeepStoredDocumentId(StreamTaskCreationInfo info, Guid? storedDocumentId,
            DomainThreeDModelDynamicAsset targetAsset)
        {
            if (storedDocumentId is not { } parsedStoredDocumentId || parsedStoredDocumentId == Guid.Empty ||
                parsedStoredDocumentId == info.DocumentId || !targetAsset.HasDocumentId(parsedStoredDocumentId))
            {
                return;
            }

            info.DocumentId = parsedStoredDocumentId;
            info.ShouldCreateDocumentId = false;
        }

        /// <summary>
        /// Decides overwrite only when it is not already set and a target asset exists. Once
        /// overwriting, fingerprint checks are switched off, since the asset will be replaced.
        /// </summary>
        private void ApplyOverwriteForExistingAsset(StreamTaskCreationInfo info, DomainThreeDModelDynamicAsset targetAsset,
            FingerprintValidationOptions fingerprints, Action userCanceledOverwriteHandler)
        {
            if (!info.IsOverwrite && targetAsset != null)
            {
                info.IsOverwrite = CheckOverwriteRequired(info, targetAsset, fingerprints, userCanceledOverwriteHandler, logger);
            }

            if (info.IsOverwrite)
            {
                fingerprints.CheckFingerprints = false;
            }
        }

        private bool CheckOverwriteRequired(StreamTaskCreationInfo info, DomainThreeDModelDynamicAsset targetAsset,
            FingerprintValidationOptions fingerprints, Action userCanceledOverwriteHandler, ILogger logger)
        {
            // An asset with an empty ObjectId always forces overwrite.
            if (targetAsset.ObjectId == Guid.Empty)
            {
                return true;
            }

            var documentId = targetAsset.GetDocumentId();
            // With no document id on the asset there is nothing to validate against, so no
            // overwrite is required.
            if (documentId == Guid.Empty)
            {
                return false;
            }

            try
            {
                // Overwrite is required exactly when validation against the current document id
                // fails.
                return !AssetValidator.Validate(targetAsset, info.DocumentId, true, fingerprints, logger, CancellationToken.None);
            }
            catch (AssetValidationException ex)
            {
                // On a validation conflict the user decides. Declining runs the cancel handler and
                // aborts with OperationCanceledException, while accepting forces overwrite.
                if (!modalsHelper.ShowStreamConflict(ex))
                {
                    userCanceledOverwriteHandler();
                    throw new OperationCanceledException();
                }

                return true;
            }
        }

        /// <summary>
        /// Cancelled results, and failures without an exception, fall through with no action.
        /// Errors thrown while handling a result are logged and never rethrown to the caller of the
        /// finished action.
        /// </summary>
        private void StreamFinished(DocumentState state, PublishResult publishResult, StreamTaskCreationInfo info,
            PublishRecoveryOptions recovery)
        {
            try
            {
                if (publishResult.IsSuccess)
                {
                    OnStreamSuccess(state, info);
                }
                else if (publishResult.IsNothingToPublish)
                {
                    // Explicitly clear the flag as nothing was published.
                    state.IsConnectionLostDuringStreaming = false;
                }
                else if (!publishResult.IsCancelled && publishResult.Exception != null)
                {
                    // Recovery runs first, and the failure path is taken only when no recovery
                    // republish was started.
                    if (!TryRecoverAndRepublish(state, publishResult.Exception, recovery))
                    {
                        OnStreamFail(state, publishResult.Exception);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to process stream results.");
            }
        }

        private void OnStreamSuccess(DocumentState state, StreamTaskCreationInfo info)
        {
            // A success clears the connection-lost flag, which lets Stream accept deltas again.
            state.IsConnectionLostDuringStreaming = false;

            // Update document id and id storage.
            if (info.ShouldCreateDocumentId)
            {
                // Save it to the state to be stored in the file after publish
                state.DocumentId = info.DocumentId;
                logger.LogInformation("New document id {DocumentId} is applied for the document.", state.DocumentId);
            }

            if (state.StorageDataSaveRequired)
            {
                state.NotifySaveDocumentStorageData();
            }

            // The asset selection is updated when a new asset was created or when the selected
            // asset's document id differs from the published one.
            if (info.ShouldCreateAsset || state.GeometryAsset.DocumentId != info.DocumentId)
            {
                state.GeometrySelection.Apply(new Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection.AssetSelectionIntent(
                    Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection.AssetSelectionChangeReason.PublishCommitted,
                    info.DocumentAssetId, info.DocumentAssetName, info.DocumentId));
            }

            if (info.IsOverwrite)
            {
                // After an overwrite, the document's comments are refreshed with the flags shown.
                state.UpdateComments(false, true);
            }

            // The project and board are remembered under the published document id.
            userSettingsSyncManager.AddOrUpdateStreamConfig(info.DocumentId, new ProjectStreamConfig(state.Project, state.ProjectBoardId));
        }

        private bool TryRecoverAndRepublish(DocumentState state, Exception exception, PublishRecoveryOptions currentRecovery)
        {
            // Streaming mode is inferred from whether a committed session exists, so the republish
            // keeps the same mode as the failed run.
            var streaming = state.ModelData.StreamSession != null;
            // Supplies three callbacks: a conflict prompt that maps acceptance to OverwritePass,
            // or to null when declined; a republish using the document's own cancellation token;
            // and a handler that disables both streaming and publishing.
            return PublishRecoveryOptions.TryRecover(exception, currentRecovery, ConversionType.General, state.ProgressReporter, logger,
                asset => modalsHelper.ShowStreamConflict(asset) ? PublishRecoveryOptions.OverwritePass : null,
                recovery => Publish(state, state.CancellationTokenSource.Token, streaming, recovery),
                () =>
                {
                    state.StreamEnabled = false;
                    state.PublishEnabled = false;
                });
        }

        private void OnStreamFail(DocumentState state, Exception ex)
        {
            // Failures during a resume are only logged, so the resume flow is not disturbed by
            // stop logic or dialogs.
            if (state.IsStreamingResumeInProgress)
            {
                logger.LogDebug("Ignoring stream failure during streaming resume for document {DocumentId}.", state.DocumentId);
                return;
            }

            // When streaming is on and the error counts as connection loss, the state is marked
            // lost and streaming is stopped without a dialog. Any other failure shows an error and
            // disables both streaming and publishing.
            if (state.StreamEnabled && connectionRecoveryHandler.ShouldHandleAsConnectionLoss(ex))
            {
                logger.LogError(ex, "Stream failed due to connection loss.");
                connectionRecoveryHandler.HandleConnectionLostDuringStreaming(state);
                StopStream(state);
            }
            else
            {
                logger.LogError(ex, "Stream failed.");
                modalsHelper.ShowStreamError(ex);
                state.StreamEnabled = false;
                state.PublishEnabled = false;
            }
        }
    }
}
