/*
 * Builds the full publish task of a document through two entry points: one for a document tracked
 * by a DocumentState, and one for a bare Document with an explicit view, units and project id.
 * Both extract the document node and collect family symbol references when IsZalsavex2 is on. When
 * there is a published state they read it and let ApplyOverwriteForExistingAsset decide on
 * overwriting. Only when not overwriting do they compute category visibility and fetch missing
 * assets, before streamTaskFactory.CreateForAll builds the task. The tracked variant also moves
 * the document's recorded changes into the task and reacts to its end through FinishedAction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Streaming
{
    /// <summary>
    /// Building the full publish task of a document: extraction, the published state of its asset and the overwrite
    /// decision, then the task from <see cref="GeometryStreamTaskFactory"/>.
    /// </summary>
    internal partial class GeometryPublishingService
    {
        /// <summary>
        /// The publish task of a connected document. Changes recorded since the last publish are taken into the task
        /// (and given back when it fails); a successful streaming publish becomes the base of later deltas, and a
        /// one-off publish turns publishing off when it ends (unless recovery takes over).
        /// </summary>
        public async Task<StreamTaskCreationResult> CreatePublishTask(DocumentState state, CancellationToken cancellationToken,
            bool streaming = true, PublishRecoveryOptions recovery = null)
        {
            // The perf scope is disposed when the method returns, so it covers the awaited steps
            // as well.
            using var _ = perfTracer?.Scope("GeometryPublishingService.CreatePublishTask");

            recovery ??= PublishRecoveryOptions.Default;
            var isZalsavex2 = coreOptionsMonitor.CurrentValue.IsZalsavex2;
            CategoriesStateDiff? categoriesStateDiff = null;
            var flatSceneStateIndex = FlatSceneStateIndex.Empty;
            IReadOnlyList<DomainObject>? flatSceneState = null;

            // The changes are snapshotted and the live set emptied, so edits made while this task
            // is built or runs collect separately for the next publish; the snapshot is merged
            // back on failure.
            var modifiedElements = state.ModelData.ModifiedElements.ToImmutableHashSet();
            state.ModelData.ModifiedElements.Clear();

            try
            {
                var info = StreamTaskCreationInfo.CreateForGeometry(state.DocumentId, state.GeometryAsset.Id, state.GeometryAsset.Name, isZalsavex2);
                var fingerprints = new FingerprintValidationOptions(recovery.CheckFingerprints, FingerprintHelper.GetFingerprint());
                var extractionFilter = elementFilterProvider.ElementsFilter;
                var documentNode = collectingService.ExtractDocumentNode(state, extractionFilter, cancellationToken);

                if (isZalsavex2)
                {
                    await collectingService.CollectFamilySymbolReferences(documentNode, state.AsyncExternalEvent, cancellationToken).ConfigureAwait(false);
                }

                info.IsOverwrite = recovery.ForceOverwrite;
                // Example: a new asset with no recovery flags gives false, so the published state
                // is then read only if linked models are found.
                var shouldFetchExistingHostState = !info.ShouldCreateAsset || recovery.SoftResync || recovery.ForceOverwrite;
                // Linked model ids are looked up only for IsZalsavex2 with a project; otherwise
                // the empty array keeps the next check down to shouldFetchExistingHostState.
                var linkedModelIds = isZalsavex2 && state.Project is not null
                    ? await GetLinkedModelIds(state.Project, documentNode, info.DocumentAssetId, cancellationToken)
                    : Array.Empty<Guid>();

                // The flat scene state is read even for an asset to be created when there are
                // linked models. The raw object list is kept only when the index holds a host
                // asset with a non-empty id.
                if (state.Project is not null && (shouldFetchExistingHostState || linkedModelIds.Count > 0))
                {
                    var extraction = await collectingService.ExtractFlatSceneState(state.Project, info.DocumentAssetId, cancellationToken, linkedModelIds);
                    flatSceneStateIndex = extraction.Index;
                    if (flatSceneStateIndex.TopLevelAsset.ObjectId != Guid.Empty)
                    {
                        flatSceneState = extraction.FlatSceneState;
                    }
                }

                // Enters for an existing asset, or when a fetch (soft resync or forced overwrite)
                // found the host asset even though info asked to create one.
                if (!info.ShouldCreateAsset || (shouldFetchExistingHostState && flatSceneStateIndex.TopLevelAsset.ObjectId != Guid.Empty))
                {
                    var targetAsset = flatSceneStateIndex.TopLevelAsset;
                    // The fingerprint timestamp falls back to CreatedTimestamp when the published
                    // asset has no ModifiedTimestamp.
                    KeepStoredDocumentId(info, state.DocumentId, targetAsset);
                    fingerprints.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;
                    // The callback given here turns off the mode that started this publish:
                    // streaming for a streaming publish, one-off publishing otherwise.
                    ApplyOverwriteForExistingAsset(info, targetAsset, fingerprints, () =>
                    {
                        if (streaming)
                        {
                            state.StreamEnabled = false;
                        }
                        else
                        {
                            state.PublishEnabled = false;
                        }
                    });

                    // With IsOverwrite set, categoriesStateDiff stays null and no missing assets
                    // are fetched.
                    if (!info.IsOverwrite)
                    {
                        categoriesStateDiff = GeometryCollectingService.GetCategoryVisibility(documentNode, flatSceneStateIndex);
                        await collectingService.FetchMissingAssets(documentNode, flatSceneStateIndex, state.Project, cancellationToken);
                    }
                }

                var options = new StreamTaskFullCreationOptions(documentNode, flatSceneStateIndex, state, fingerprints, extractionFilter,
                    modifiedElements, info, categoriesStateDiff, flatSceneState);
                var creationResult = streamTaskFactory.CreateForAll(options, cancellationToken);

                // Attached after CreateForAll returns, so the exceptions caught below only cover
                // creation; from here on, restoring the changes is this action's job.
                creationResult.StreamTask.FinishedAction = r =>
                {
                    creationResult.DocumentNode.ClearElementCache();
                    // A successful or empty streaming run stores this node as StreamSession, the
                    // LastDocumentNode that later delta tasks compare against.
                    if (streaming && (r.IsSuccess || r.IsNothingToPublish))
                    {
                        state.ModelData.StreamSession = creationResult.DocumentNode;
                    }
                    else if (!r.IsSuccess && !r.IsNothingToPublish)
                    {
                        // Any failed run, streaming or not, merges the snapshot back with
                        // UnionWith, so edits recorded since then are kept too.
                        state.ModelData.ModifiedElements.UnionWith(modifiedElements);
                    }

                    // A one-off publish turns PublishEnabled off on success, nothing to publish,
                    // or any failure except AssetValidationException and
                    // ChangesetResponseErrorException. A failure with a null exception also turns
                    // it off, since null matches both not-patterns.
                    if (!streaming && (r.IsSuccess || r.IsNothingToPublish
                        || r.Exception is not AssetValidationException and not ChangesetResponseErrorException))
                    {
                        state.PublishEnabled = false;
                    }

                    // StreamFinished runs last, after the session, changes and flags above are
                    // updated, and receives the recovery options.
                    StreamFinished(state, r, creationResult.CreationContext, recovery);
                };

                return creationResult;
            }
            catch
            {
                // Creation failed or was declined before the finished action was attached, so the taken changes
                // are given back here.
                state.ModelData.ModifiedElements.UnionWith(modifiedElements);
                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// The publish task of a document that no document state tracks (the automation API): the document is
        /// extracted through <paramref name="publishingView"/> and published to <paramref name="zalsavexAssetId"/>
        /// (a new asset when empty) of the project. Fingerprints are checked; the published state is read only for an
        /// existing asset.
        /// </summary>
        /// <param name="assetId">The document id to publish under; a new one when unset.</param>
        public async Task<StreamTaskCreationResult> CreatePublishTask(
            Document document,
            Guid? assetId,
            long projectId,
            Guid zalsavexAssetId,
            string zalsavexAssetName,
            View3D publishingView,
            UnitSettings unitSettings,
            IStreamProgressReporter progressReporter,
            ImmutableHashSet<ElementId> excludedElements,
            CancellationToken cancellationToken,
            bool forceOverwriteAsset = false,
            Action? overwriteCanceledHandler = null)
        {
            logger.LogDebug("Start publishing document {DocumentName}.", document.PathName);

            CategoriesStateDiff? categoriesStateDiff = null;
            var flatSceneStateIndex = FlatSceneStateIndex.Empty;
            IReadOnlyList<DomainObject>? flatSceneState = null;
            var info = StreamTaskCreationInfo.CreateForGeometry(assetId, zalsavexAssetId, zalsavexAssetName, coreOptionsMonitor.CurrentValue.IsZalsavex2);
            // Fingerprints are always checked here, with no recovery options to turn the check
            // off.
            var fingerprints = new FingerprintValidationOptions(true, FingerprintHelper.GetFingerprint());
            var extractionFilter = elementFilterProvider.ElementsFilter;
            var documentNode = collectingService.ExtractDocumentNode(document, publishingView, extractionFilter, cancellationToken);

            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                // There is no document state here, so no async external event is passed.
                await collectingService.CollectFamilySymbolReferences(documentNode, null, cancellationToken).ConfigureAwait(false);
            }

            info.IsOverwrite = forceOverwriteAsset;
            // Unlike the tracked overload, the published state is read only for an existing asset,
            // without linked model ids. The raw state is kept whatever the top-level asset's id.
            if (!info.ShouldCreateAsset)
            {
                var extraction = await collectingService.ExtractFlatSceneState(new DomainProject { ProjectId = projectId }, zalsavexAssetId, cancellationToken);
                flatSceneStateIndex = extraction.Index;
                flatSceneState = extraction.FlatSceneState;
                var targetAsset = flatSceneStateIndex.TopLevelAsset;
                fingerprints.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;
                // With no handler given, a no-op is passed, so a declined overwrite changes no
                // state here.
                ApplyOverwriteForExistingAsset(info, targetAsset, fingerprints, overwriteCanceledHandler ?? (() => { }));

                if (!info.IsOverwrite)
                {
                    categoriesStateDiff = GeometryCollectingService.GetCategoryVisibility(documentNode, flatSceneStateIndex);
                    await collectingService.FetchMissingAssets(documentNode, flatSceneStateIndex, projectId, cancellationToken);
                }
            }

            // The options carry view, units, project id and progress reporter in place of a
            // DocumentState. This overload attaches no finished action of its own.
            var options = new StreamTaskFullCreationOptions(documentNode, flatSceneStateIndex, publishingView, unitSettings, projectId,
                progressReporter, fingerprints, extractionFilter, excludedElements, info, categoriesStateDiff, flatSceneState);
            return streamTaskFactory.CreateForAll(options, cancellationToken);
        }
    }
}
