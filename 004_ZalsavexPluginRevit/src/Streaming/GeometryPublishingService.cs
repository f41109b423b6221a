/*
 * Builds and schedules tasks that publish a Revit document's geometry, either as a full publish of
 * the whole document or as incremental stream deltas built from element change sets. The full path
 * extracts a document node, may load the target asset's existing flat scene state and linked model
 * ids, decides on overwrite through fingerprint validation and a conflict modal, and then asks the
 * task factory for a task. The delta path extracts only the changed elements against the most
 * recent session node. The DocumentState is the shared state: ModifiedElements is drained before a
 * task is built and merged back on failure, while StreamSession and PendingStreamSession hold the
 * last confirmed node and the latest extracted node. When a task finishes, StreamFinished routes
 * the result to success handling, recovery and republish, or failure handling that may stop
 * streaming.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Models.Validation;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Services.ProjectAssets;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class GeometryPublishingService
{
    private readonly GeometryCollectingService collectingService;
    private readonly Extracting.ElementFilterProvider elementFilterProvider;
    private readonly GeometryStreamTaskFactory streamTaskFactory;
    private readonly StreamTaskScheduler streamTaskScheduler;
    /// <summary>
    /// Optional; every use goes through a null-conditional call, so tracing is skipped when no
    /// tracer is registered.
    /// </summary>
    private readonly PerfTracer? perfTracer;
    private readonly ILogger<GeometryPublishingService> logger;
    private readonly IUserSettingsSyncManager userSettingsSyncManager;
    /// <summary>
    /// Read through CurrentValue at each check rather than cached, so the IsZalsavex2 branches take
    /// the value that is current at that moment.
    /// </summary>
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly ModalsHelper modalsHelper;
    private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
    private readonly IProjectAssetsService projectAssetsService;

    /// <summary>
    /// The last five dependencies pass through ThrowIfNull, while the first five and the tracer are
    /// stored as given.
    /// </summary>
    public GeometryPublishingService(
        GeometryCollectingService collectingService,
        Extracting.ElementFilterProvider elementFilterProvider,
        GeometryStreamTaskFactory streamTaskFactory,
        StreamTaskScheduler streamTaskScheduler,
        ILogger<GeometryPublishingService> logger,
        IUserSettingsSyncManager userSettingsSyncManager,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ModalsHelper modalsHelper,
        StreamConnectionRecoveryHandler connectionRecoveryHandler,
        IProjectAssetsService projectAssetsService,
        PerfTracer? perfTracer = null)
    {
        this.collectingService = collectingService;
        this.elementFilterProvider = elementFilterProvider;
        this.streamTaskFactory = streamTaskFactory;
        this.streamTaskScheduler = streamTaskScheduler;
        this.perfTracer = perfTracer;
        this.logger = logger;
        this.userSettingsSyncManager = userSettingsSyncManager.ThrowIfNull();
        this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull();
        this.modalsHelper = modalsHelper.ThrowIfNull();
        this.connectionRecoveryHandler = connectionRecoveryHandler.ThrowIfNull();
        this.projectAssetsService = projectAssetsService.ThrowIfNull();
    }

    /// <summary>
    /// Full publish for a tracked document. The streaming flag decides whether a successful result
    /// becomes the StreamSession, and which enable flag is cleared when the user declines an
    /// overwrite. A null recovery falls back to PublishRecoveryOptions.Default.
    /// </summary>
    public async Task<StreamTaskCreationResult> CreatePublishTask(DocumentState state, CancellationToken cancellationToken, bool streaming = true, PublishRecoveryOptions? recovery = null)
    {
        using var _ = perfTracer?.Scope("GeometryPublishingService.CreatePublishTask");

        recovery ??= PublishRecoveryOptions.Default;
        CategoriesStateDiff? categoriesStateDiff = null;
        FlatSceneStateIndex flatSceneStateIndex = FlatSceneStateIndex.Empty;
        IReadOnlyList<DomainObject>? flatSceneState = null;

        // Capture changes up to this point.
        var modifiedElements = state.ModelData.ModifiedElements.ToImmutableHashSet();
        // The snapshot is taken and the live set cleared before any work, so edits made while the
        // task runs collect separately; the catch block and a failed FinishedAction merge the
        // snapshot back so those IDs are published again later.
        state.ModelData.ModifiedElements.Clear();
        try
        {

        var info = StreamTaskCreationInfo.CreateForModel(state, coreOptionsMonitor.CurrentValue.IsZalsavex2);
        // CheckFingerprints comes from the recovery options; ModifiedTimestamp is filled in only
        // once an existing target asset is found.
        var fingerprints = new FingerprintValidationOptions(
            recovery.CheckFingerprints,
            FingerprintHelper.GetFingerprint());
        var extractionFilter = elementFilterProvider.ElementsFilter;
        var documentNode = collectingService.ExtractDocumentNode(state, extractionFilter, cancellationToken);

        // Family symbol references are collected only in Zalsavex2 mode, through the document's
        // async external event.
        if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            await collectingService.CollectFamilySymbolReferences(documentNode, state.AsyncExternalEvent, cancellationToken).ConfigureAwait(false);

        info.IsOverwrite = recovery.ForceOverwrite;
        // The host's existing scene is needed when the asset already exists, or when recovery asks
        // for a soft resync or a forced overwrite. For example, a new asset with both flags off
        // gives false.
        var shouldFetchExistingHostFss = !info.ShouldCreateAsset || recovery.SoftResync || recovery.ForceOverwrite;

        // Linked model ids are gathered only in Zalsavex2 mode with a project; otherwise the list
        // is empty and cannot trigger a fetch.
        var linkedModelIds = coreOptionsMonitor.CurrentValue.IsZalsavex2 && state.Project is not null
            ? await GetLinkedModelIds(state.Project, documentNode, info.DocumentAssetId, cancellationToken)
            : Array.Empty<Guid>();
        // Links alone are enough to fetch the scene state, even when the host asset is still to be
        // created.
        if (state.Project is not null && (shouldFetchExistingHostFss || linkedModelIds.Count > 0))
        {
            var extractionResult = await collectingService.ExtractFlatSceneState(
                state.Project, info.DocumentAssetId, cancellationToken, linkedModelIds);
            flatSceneStateIndex = extractionResult.Index;
            // An empty ObjectId means no host asset was found; the index is still kept, but
            // flatSceneState stays null.
            if (flatSceneStateIndex.TopLevelAsset.ObjectId != Guid.Empty)
                flatSceneState = extractionResult.FlatSceneState;
        }

        // The existing-asset branch is entered when no asset is to be created, or when the fetch
        // found a host asset. For example, a new asset with ForceOverwrite whose fetch returns an
        // empty ObjectId skips it, and the task creates the asset.
        if (!info.ShouldCreateAsset || (shouldFetchExistingHostFss && flatSceneStateIndex.TopLevelAsset.ObjectId != Guid.Empty))
        {
            var targetAsset = flatSceneStateIndex.TopLevelAsset;
            KeepStoredDocumentId(info, state.DocumentId, targetAsset);
            fingerprints.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;

            // The callback runs only when the user declines an overwrite. It then turns off stream
            // or publish, and the OperationCanceledException that follows reaches the catch below.
            ApplyOverwriteForExistingAsset(info, targetAsset, fingerprints, () =>
            {
                if (streaming)
                    state.StreamEnabled = false;
                else
                    state.PublishEnabled = false;
            });

            // Category visibility and missing assets matter only for an incremental publish; an
            // overwrite replaces the asset's contents.
            if (!info.IsOverwrite)
            {
                categoriesStateDiff = GeometryCollectingService.GetCategoryVisibility(documentNode, flatSceneStateIndex);
                await collectingService.FetchMissingAssets(documentNode, flatSceneStateIndex, state.Project, cancellationToken);
            }
        }

        var options = new StreamTaskFullCreationOptions(
            documentNode,
            flatSceneStateIndex,
            state,
            fingerprints,
            extractionFilter,
            modifiedElements,
            info,
            categoriesStateDiff,
            flatSceneState);
        var creationResult = streamTaskFactory.CreateForAll(options, cancellationToken);

        // This runs when the task ends and is the only place where the tracked state is updated
        // from the result.
        creationResult.StreamTask.FinishedAction = r =>
        {
            creationResult.DocumentNode.ClearElementCache();

            // A streaming result that succeeded, or had nothing to publish, becomes the base that
            // later Stream deltas are built against.
            if (streaming && (r.IsSuccess || r.IsNothingToPublish))
            {
                state.ModelData.StreamSession = creationResult.DocumentNode;
            }
            else if (!r.IsSuccess && !r.IsNothingToPublish)
            {
                state.ModelData.ModifiedElements.UnionWith(modifiedElements);
            }

            // In publish mode, PublishEnabled is cleared on success, on nothing to publish, or on
            // any result whose exception is neither of the two listed types, including a null
            // exception. Those two types leave publish enabled.
            if (!streaming
                && (r.IsSuccess
                    || r.IsNothingToPublish
                    || r.Exception is not AssetValidationException and not ChangesetResponseErrorException))
            {
                state.PublishEnabled = false;
            }

            StreamFinished(state, r, creationResult.CreationContext, recovery);
        };

        return creationResult;
        }
        catch
        {
            state.ModelData.ModifiedElements.UnionWith(modifiedElements);
            throw;
        }
    }

    /// <summary>
    /// Builds a full publish from an explicit document, view and units rather than from a
    /// DocumentState. The caller supplies modified elements, and no FinishedAction or snapshot
    /// handling is attached.
    /// </summary>
    public async Task<StreamTaskCreationResult> CreatePublishTask(Document document, Guid? documentId, long projectId, Guid assetId, string assetName, View3D publishingView, UnitSettings units, IStreamProgressReporter progressReporter, ImmutableHashSet<ElementId> modifiedElements, CancellationToken cancellationToken, bool forceOverwrite = false, Action? overwriteCanceledHandler = null)
    {
        logger.LogDebug("Start publishing document {DocumentName}.", document.PathName);

        CategoriesStateDiff? categoriesStateDiff = null;
        FlatSceneStateIndex flatSceneStateIndex = FlatSceneStateIndex.Empty;
        IReadOnlyList<DomainObject>? flatSceneState = null;
        var info = StreamTaskCreationInfo.CreateForGeometry(documentId, assetId, assetName, coreOptionsMonitor.CurrentValue.IsZalsavex2);
        // Fingerprints are always checked here unless the overwrite logic turns them off.
        var fingerprints = new FingerprintValidationOptions(
            true,
            FingerprintHelper.GetFingerprint());

        var extractionFilter = elementFilterProvider.ElementsFilter;
        var documentNode = collectingService.ExtractDocumentNode(document, publishingView, extractionFilter, cancellationToken);

        if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            await collectingService.CollectFamilySymbolReferences(documentNode, null, cancellationToken).ConfigureAwait(false);

        info.IsOverwrite = forceOverwrite;

        // Unlike the state overload, the existing scene is fetched only for an existing asset,
        // without linked models, using a project built from the id alone.
        if (!info.ShouldCreateAsset)
        {
            var project = new DomainProject { ProjectId = projectId };
            var extractionResult = await collectingService.ExtractFlatSceneState(project, assetId, cancellationToken);
            flatSceneStateIndex = extractionResult.Index;
            var targetAsset = flatSceneStateIndex.TopLevelAsset;
            flatSceneState = extractionResult.FlatSceneState;
            fingerprints.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;

            ApplyOverwriteForExistingAsset(
                info,
                targetAsset,
                fingerprints,
                overwriteCanceledHandler ?? (() => { }));

            if (!info.IsOverwrite)
            {
                categoriesStateDiff = GeometryCollectingService.GetCategoryVisibility(documentNode, flatSceneStateIndex);
                await collectingService.FetchMissingAssets(documentNode, flatSceneStateIndex, projectId, cancellationToken);
            }
        }

        var options = new StreamTaskFullCreationOptions(
            documentNode,
            flatSceneStateIndex,
            publishingView,
            units,
            projectId,
            progressReporter,
            fingerprints,
            extractionFilter,
            modifiedElements,
            info,
            categoriesStateDiff,
            flatSceneState);
        return streamTaskFactory.CreateForAll(options, cancellationToken);
    }

    /// <summary>
    /// Ensures the project exists, then builds the task. A task with no pending conversions is
    /// completed as nothing to publish instead of being scheduled.
    /// </summary>
    public async Task<IStreamTask> Publish(DocumentState state, CancellationToken cancellationToken, bool streaming = true, PublishRecoveryOptions? recovery = null)
    {
        await state.CreateZalsavexProjectIfNotExists(coreOptionsMonitor.CurrentValue.IsZalsavex2, cancellationToken);

        var creationResult = await CreatePublishTask(state, cancellationToken, streaming, recovery);
        var result = creationResult.StreamTask;

        if (result.PendingConversions.Any())
            streamTaskScheduler.ScheduleTask(result);
        else
            result.CompleteNothingToPublish();

        return result;
    }

    /// <summary>
    /// Starts a fresh perf session and runs a full publish in streaming mode.
    /// </summary>
    public async Task StartStream(DocumentState state, CancellationToken cancellationToken)
    {
        perfTracer?.StartNewSession();
        using var _ = perfTracer?.Scope("GeometryPublishingService.StartStream");
        await Publish(state, cancellationToken);
    }

    /// <summary>
    /// Turns one batch of added, modified and deleted element IDs into a delta publish against the
    /// latest session node.
    /// </summary>
    public void Stream(
        DocumentState state,
        HashSet<ElementId> addedIds,
        HashSet<ElementId> modifiedIds,
        HashSet<ElementId> deletedIds,
        CancellationToken cancellationToken
    )
    {
        // No delta is built until a full stream has produced a StreamSession, nor while streaming
        // is off or the connection is lost.
        if (!state.StreamEnabled || state.ModelData.StreamSession == null || state.IsConnectionLostDuringStreaming)
            return;

        var modelUnitSettingsChanged = false;

        if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
        {
            // Comparing against the pending node, when one exists, detects unit changes relative
            // to the latest extraction rather than the last confirmed one.
            var referenceDocument = state.ModelData.PendingStreamSession ?? state.ModelData.StreamSession;
            if (referenceDocument?.ModelUnitSettings != null)
            {
                modelUnitSettingsChanged = referenceDocument.ModelUnitSettings?.Equals(state.Document.FromDocument()) != true;

                if (!modelUnitSettingsChanged)
                {
                    foreach (var link in referenceDocument.Links)
                    {
                        // A link with no stored unit settings counts as changed, because a null
                        // result is not true.
                        if (link.Value.ModelUnitSettings?.Equals(link.Value.Document.FromDocument()) != true)
                        {
                            modelUnitSettingsChanged = true;
                            break;
                        }
                    }
                }
            }
        }

        // Detect project north orientation change.
        var orientationChanged = false;

        if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
        {
            var referenceForOrientation = state.ModelData.PendingStreamSession ?? state.ModelData.StreamSession;
            if (referenceForOrientation != null)
            {
                // The angles are compared with a tolerance of 1e-10; a change in the host or in
                // any link marks the orientation as changed.
                orientationChanged = !referenceForOrientation.AngleToTrueNorth
                    .IsEqualTo(state.Document.GetAngleToTrueNorth(), tolerance: 1e-10);

                if (!orientationChanged)
                {
                    foreach (var link in referenceForOrientation.Links)
                    {
                        if (!link.Value.AngleToTrueNorth.IsEqualTo(link.Value.Document.GetAngleToTrueNorth(), tolerance: 1e-10))
                        {
                            orientationChanged = true;
                            break;
                        }
                    }
                }
            }
        }

        // Skips the delta when there are no element changes and neither units nor orientation
        // changed.
        if (addedIds.Count <= 0 && modifiedIds.Count <= 0 && deletedIds.Count <= 0 && !modelUnitSettingsChanged && !orientationChanged)
            return;

        using var _ = perfTracer?.Scope("GeometryPublishingService.Stream");
        logger.LogInformation(
            "Stream delta: added {AddedCount}, modified {ModifiedCount}, deleted {DeletedCount}, unitsChanged={UnitsChanged}, orientationChanged={OrientationChanged}.",
            addedIds.Count,
            modifiedIds.Count,
            deletedIds.Count,
            modelUnitSettingsChanged,
            orientationChanged);

        // Successive deltas chain onto the most recent extraction, even before earlier deltas are
        // confirmed.
        var state1 = state.ModelData.PendingStreamSession ?? state.ModelData.StreamSession;
        var extractionFilter = elementFilterProvider.ElementsFilter;
        var (documentNode, categoriesStateDiff) = collectingService.ExtractDelta(state1, state, extractionFilter, addedIds, modifiedIds, deletedIds, cancellationToken);
        // Set before scheduling, so the next Stream call builds on this node rather than on the
        // committed one.
        state.ModelData.PendingStreamSession = documentNode;
        // Fingerprint checks are off for deltas.
        var fingerprints = new FingerprintValidationOptions(false, FingerprintHelper.GetFingerprint());

        // Not null here: the guard above returned unless StreamSession is set.
        var options = new StreamTaskDeltaCreationOptions(
            documentNode,
            state1!,
            state,
            fingerprints,
            extractionFilter,
            modifiedIds.ToImmutableHashSet(),
            categoriesStateDiff);
        var creationResult = streamTaskFactory.CreateForDelta(options, cancellationToken);

        creationResult.StreamTask.FinishedAction = r =>
        {
            // Release some memory as document extraction is finished.
            creationResult.DocumentNode.ClearElementCache();

            // On success only StreamSession advances; PendingStreamSession is left as it is.
            if (r.IsSuccess || r.IsNothingToPublish)
            {
                state.ModelData.StreamSession = creationResult.DocumentNode;
            }
            else if (state.StreamEnabled)
            {
                state.ModelData.ModifiedElements.UnionWith(addedIds);
                state.ModelData.ModifiedElements.UnionWith(modifiedIds);

                // For symmetry we keep deleted elements even though stream is created against
                // main document cache, because element deletion is not final until model is synchronized.
                state.ModelData.ModifiedElements.UnionWith(deletedIds);
            }

            // Deltas enter recovery with no prior recovery options.
            StreamFinished(state, r, creationResult.CreationContext, recovery: null);
        };

        // Deltas are always scheduled, with no nothing-to-publish shortcut.
        streamTaskScheduler.ScheduleTask(creationResult.StreamTask);
    }

    /// <summary>
    /// Clearing both sessions makes later Stream calls return early and makes recovery treat the
    /// document as not streaming; the token source then gets a queued cancel.
    /// </summary>
    public void StopStream(DocumentState state)
    {
        perfTracer?.StartNewSession();
        state.ModelData.StreamSession = null;
        state.ModelData.PendingStreamSession = null;
        state.CancellationTokenSource.QueueCancel();
    }

    /// <summary>
    /// Combines legacy link ids, mapped through PersistenceModelIdHelper, with ids of project
    /// assets whose document id matches a linked document, excluding the host. Matched ids come
    /// first, and duplicates are removed.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>> GetLinkedModelIds(DomainProject project, Extracting.Model.RevitMainDocumentNode documentNode, Guid hostAssetId, CancellationToken cancellationToken)
    {
        var legacyIds = FlatSceneStateDiffer.CollectLegacyLinkedModelIds(documentNode, hostAssetId)
            .Select(id => PersistenceModelIdHelper.ForModelAsset(id, true));

        var apiDocumentIds = FlatSceneStateDiffer.CollectLinkedDocumentIds(documentNode, project.ProjectGuid ?? Guid.Empty);
        // Without linked document ids, no asset lookup is needed.
        if (apiDocumentIds.Count == 0)
            return legacyIds.ToList();

        var current = projectAssetsService.GetCurrent(project);
        // When nothing is cached, one refresh is tried and the result re-read; if it is still
        // null, only the legacy ids remain.
        if (current is null)
        {
            await projectAssetsService.TryRefreshAsync(project, RefreshTrigger.Sync, cancellationToken);
            current = projectAssetsService.GetCurrent(project);
        }

        var docIdMatchedIds = (current?.Assets ?? Array.Empty<DomainThreeDModelDynamicAsset>())
            .Where(asset => asset.ObjectId != hostAssetId && apiDocumentIds.Contains(asset.GetDocumentId()))
            .Select(asset => asset.ObjectId);

        return docIdMatchedIds.Concat(legacyIds).Distinct().ToList();
    }

    /// <summary>
    /// Adopts the state's stored document id when it is non-empty, differs from the id in info, and
    /// is known to the target asset, so no new document id is created.
    /// </summary>
    private static void KeepStoredDocumentId(StreamTaskCreationInfo info, Guid? storedDocumentId, DomainThreeDModelDynamicAsset targetAsset)
    {
        if (storedDocumentId is not { } nonBlankDocumentId || nonBlankDocumentId == Guid.Empty || nonBlankDocumentId == info.DocumentId || !targetAsset.HasDocumentId(nonBlankDocumentId))
            return;

        info.DocumentId = nonBlankDocumentId;
        info.ShouldCreateDocumentId = false;
    }

    /// <summary>
    /// A forced overwrite skips the check. Any overwrite turns off fingerprint checks, since the
    /// existing asset is being replaced.
    /// </summary>
    private void ApplyOverwriteForExistingAsset(StreamTaskCreationInfo info, DomainThreeDModelDynamicAsset targetAsset, FingerprintValidationOptions fingerprints, Action userCanceledOverwriteHandler)
    {
        if (!info.IsOverwrite && targetAsset is not null)
            info.IsOverwrite = CheckOverwriteRequired(info, targetAsset, fingerprints, userCanceledOverwriteHandler, logger);

        if (info.IsOverwrite)
            fingerprints.CheckFingerprints = false;
    }

    /// <summary>
    /// An asset with no object id always needs an overwrite, and one with no document id never
    /// does. Otherwise the result is the inverse of validation; a validation conflict asks the
    /// user, where accepting means overwrite and declining runs the handler and cancels.
    /// </summary>
    private bool CheckOverwriteRequired(
        StreamTaskCreationInfo info,
        DomainThreeDModelDynamicAsset targetAsset,
        FingerprintValidationOptions fingerprints,
        Action userCanceledOverwriteHandler,
        ILogger logger)
    {
        if (targetAsset.ObjectId == Guid.Empty)
        {
            return true;
        }

        if (targetAsset.GetDocumentId() == Guid.Empty)
        {
            return false;
        }

        try
        {
            return !AssetValidator.Validate(targetAsset, info.DocumentId, isCallbackRequired: true, fingerprints, logger);
        }
        catch (AssetValidationException av)
        {
            if (!modalsHelper.ShowStreamConflict(av))
            {
                userCanceledOverwriteHandler();
                throw new OperationCanceledException();
            }

            return true;
        }
    }

    /// <summary>
    /// The checks run in this order: success, nothing to publish, cancelled, no exception,
    /// recovery, failure. Errors raised while handling are logged and not passed on.
    /// </summary>
    private void StreamFinished(DocumentState state, PublishResult publishResult, StreamTaskCreationInfo info, PublishRecoveryOptions? recovery)
    {
        try
        {
            if (publishResult.IsSuccess)
                OnStreamSuccess(state, info);
            else if (publishResult.IsNothingToPublish)
                state.IsConnectionLostDuringStreaming = false;
            else if (publishResult.IsCancelled)
            {
                return;
            }
            else if (publishResult.Exception == null)
            {
                return;
            }
            else if (TryRecoverAndRepublish(state, publishResult.Exception, recovery))
            {
                return;
            }
            else
                OnStreamFail(state, publishResult.Exception);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to process stream results.");
        }
    }

    private void OnStreamSuccess(DocumentState state, StreamTaskCreationInfo info)
    {
        state.IsConnectionLostDuringStreaming = false;

        // A document id created by this task is stored on the state.
        if (info.ShouldCreateDocumentId)
        {
            state.DocumentId = info.DocumentId;
            logger.LogInformation("New document id {DocumentId} is applied for the document.", state.DocumentId);
        }

        if (state.StorageDataSaveRequired)
            state.NotifySaveDocumentStorageData();

        // The selection moves to the published asset when it is new or its document id differs
        // from the selected one.
        if (info.ShouldCreateAsset || state.GeometryAsset.DocumentId != info.DocumentId)
        {
            state.GeometrySelection.Apply(new AssetSelectionIntent(
                AssetSelectionChangeReason.StreamCreated,
                info.DocumentAssetId,
                info.DocumentAssetName,
                info.DocumentId));
        }

        if (info.IsOverwrite)
            state.UpdateComments(isRfa: false, isNew: true);

        // The stream config is saved under the document id that was published.
        userSettingsSyncManager.AddOrUpdateStreamConfig(info.DocumentId, new ProjectStreamConfig(state.Project, state.ProjectBoardId));
    }

    private bool TryRecoverAndRepublish(
        DocumentState state,
        Exception exception,
        PublishRecoveryOptions? currentRecovery)
    {
        // The mode is derived from whether a session exists, so a republish after StopStream runs
        // as a plain publish.
        bool streaming = state.ModelData.StreamSession != null;

        // Declining the conflict modal returns null for the overwrite options. The republish
        // reuses the state's current cancellation token.
        return PublishRecoveryOptions.TryRecover(
            exception,
            currentRecovery,
            ConversionType.Publishment,
            state.ProgressReporter,
            logger,
            askForOverwrite: asset => modalsHelper.ShowStreamConflict(asset) ? PublishRecoveryOptions.OverwritePass : null,
            republish: recovery => Publish(state, state.CancellationTokenSource.Token, streaming, recovery),
            stopStreaming: () =>
            {
                state.StreamEnabled = false;
                state.PublishEnabled = false;
            }
        );
    }

    /// <summary>
    /// Failures are ignored during a resume. A connection loss while streaming is handed to the
    /// recovery handler and stops the stream; any other failure shows an error and turns off both
    /// stream and publish.
    /// </summary>
    private void OnStreamFail(DocumentState state, Exception ex)
    {
        if (state.IsStreamingResumeInProgress)
        {
            logger.LogDebug("Ignoring stream failure during streaming resume for document {DocumentId}.", state.DocumentId);
            return;
        }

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
