/*
 * Builds Revit document-node snapshots for geometry streaming and lines them up against the last
 * published flat scene state. The flat-scene path rebuilds the published scene through the
 * transport and turns it into an index. The document-node path extracts from the publishing 3D
 * view through the main-thread dispatcher, either in full or as a delta merged into the previous
 * node. Delta extraction widens the caller's added, modified and deleted id sets in place with
 * view-visibility and link-load changes, then extracts only added and modified ids. Every path
 * that returns a node stamps unit settings and true-north angle on it and its links.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Streaming
{
    // This service can remain in the Revit plugin because it deeply manipulates Revit's data models.
    internal class GeometryCollectingService(
        FlatSceneStateConverter flatSceneStateConverter,
        ExtractorService extractorService,
        ElementCollectorService elementCollectorService,
        RevitDocumentNodeUpdater documentNodeUpdater,
        IMainThreadDispatcher mainThreadDispatcher,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        ITransport transport,
        RevitTransactionsService transactionsService,
        ILogger<GeometryCollectingService> logger)
    {
        /// <summary>
        /// Needs a project on the state and uses the id of the state's geometry asset, so the
        /// caller does not pass either one separately.
        /// </summary>
        public async Task<FlatSceneStateExtractionResult> ExtractFlatSceneState(DocumentState state, CancellationToken cancellationToken)
        {
            var project = state.Project ?? throw new InvalidOperationException("Document state has no project.");
            return await ExtractFlatSceneState(project, state.GeometryAsset.Id, cancellationToken);
        }

        /// <summary>
        /// linkedModelIds is passed unchanged to both the rebuilder and the index converter, so
        /// both work on the same set of linked models.
        /// </summary>
        public async Task<FlatSceneStateExtractionResult> ExtractFlatSceneState(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken,
            IReadOnlyCollection<Guid>? linkedModelIds = null)
        {
            // A new rebuilder is created per call because it keeps the reconstructed scene and
            // Zalsavex-side changes as its own state.
            var snapshotRebuilder = new RevitModelSnapshotRebuilder(transport, PluginFacade.GetLogger<RevitModelSnapshotRebuilder>());
            // FlatSceneState and ZalsavexSideChanges are read only after this await finishes.
            // IsZalsavex2 is taken from the option value current at call time, and with
            // ConfigureAwait(false) the rest of the method may resume on a thread-pool thread.
            await snapshotRebuilder
                .Reconstruct(project, assetId, optionsMonitor.CurrentValue.IsZalsavex2, cancellationToken, linkedModelIds)
                .ConfigureAwait(false);

            // Materialized once so that the converter, the invalidation step and the result all
            // share one list instead of enumerating the rebuilder's sequence again.
            var flatSceneState = snapshotRebuilder.FlatSceneState.ToList();
            var flatIndex = flatSceneStateConverter.ConvertToIndex(flatSceneState, assetId, linkedModelIds);
            // Element versions touched on the Zalsavex side since the last publish are invalidated in
            // the index so those elements are not treated as unchanged during change detection.
            ZalsavexSidePluginChangeHandler.InvalidateModifiedElementVersions(flatIndex, flatSceneState, snapshotRebuilder.ZalsavexSideChanges);

            // Returns the index, the raw list and the Zalsavex-side changes together so callers
            // can run change detection without rebuilding again.
            return new FlatSceneStateExtractionResult(
                flatIndex,
                flatSceneState,
                snapshotRebuilder.ZalsavexSideChanges);
        }

        /// <summary>
        /// Resolves the document and the current publishing view from the state.
        /// </summary>
        public RevitMainDocumentNode ExtractDocumentNode(
            DocumentState state,
            ExtractionFilter extractionFilter,
            CancellationToken cancellationToken)
        {
            return ExtractDocumentNode(state.Document, state.PublishViewManager.PublishingView, extractionFilter, cancellationToken);
        }

        public RevitMainDocumentNode ExtractDocumentNode(
            Autodesk.Revit.DB.Document document,
            View3D publishingView,
            ExtractionFilter extractionFilter,
            CancellationToken cancellationToken)
        {
            // Reading the category state and extracting both run inside a single dispatcher
            // callback, so both see the same view state on Revit's main thread.
            var documentNode = mainThreadDispatcher.Invoke(() =>
            {
                var categoriesState = CategoriesState.FromView(publishingView);
                return extractorService.Extract(
                    document,
                    publishingView,
                    extractionFilter,
                    categoriesState,
                    cancellationToken);
            });
            // A null node becomes an exception, so callers never get a null document node back.
            if (documentNode == null)
            {
                throw new InvalidOperationException("Geometry extraction did not return a document node.");
            }
            // Settings are stamped after extraction so the returned node carries unit and north
            // data for itself and its links.
            ApplyExtractedModelSettings(documentNode);
            return documentNode;
        }

        /// <summary>
        /// Fills in family symbol references on the node. When an external event is given, it is
        /// raised with waitUntilCompleted so the await returns only after collection has run.
        /// Otherwise the work goes through the dispatcher.
        /// </summary>
        public async Task CollectFamilySymbolReferences(
            RevitMainDocumentNode documentNode,
            AsyncActionExternalEvent? externalEvent,
            CancellationToken cancellationToken)
        {
            // A node with no symbols and no links has nothing to collect, so the event or
            // dispatcher round trip is skipped.
            if (documentNode.Symbols.Count == 0 && documentNode.Links.Count == 0)
            {
                return;
            }

            // Written inside the callback and read after the event wait or dispatcher call
            // returns. Failures are logged as a warning and never rethrown, so a failed collection
            // does not abort the caller.
            Exception? collectionException = null;
            if (externalEvent != null)
            {
                await externalEvent.RaiseAsync(
                    () =>
                    {
                        try
                        {
                            RevitFamilySymbolReferenceCollector.Collect(documentNode, transactionsService, logger);
                        }
                        catch (Exception ex)
                        {
                            collectionException = ex;
                        }
                    },
                    cancellationToken,
                    waitUntilCompleted: true);
            }
            else
            {
                mainThreadDispatcher.Invoke(() =>
                {
                    try
                    {
                        RevitFamilySymbolReferenceCollector.Collect(documentNode, transactionsService, logger);
                    }
                    catch (Exception ex)
                    {
                        collectionException = ex;
                    }
                });
            }

            if (collectionException != null)
            {
                logger.LogWarning(collectionException, "Failed to collect family symbol reference planes.");
            }
        }

        /// <summary>
        /// Compares the category state stored in the published asset's view metadata, given first,
        /// against the node's current category state. It returns null when the top-level asset has
        /// no view metadata, which is different from an empty diff.
        /// </summary>
        public static CategoriesStateDiff? GetCategoryVisibility(
            RevitMainDocumentNode documentNode,
            FlatSceneStateIndex index)
        {
            CategoriesStateDiff? categoriesStateDiff = null;
            var externalProperties = index.TopLevelAsset.ExternalProperties;
            if (externalProperties?.RevitViewMetadata != null)
            {
                var categoriesStateFromVisibility = CategoriesState.FromMetadata(externalProperties.RevitViewMetadata);
                var categoriesState = documentNode.CategoriesState;
                categoriesStateDiff = CategoriesState.CreateDiff(categoriesStateFromVisibility, categoriesState);
            }
            return categoriesStateDiff;
        }

        public async Task FetchMissingAssets(
            RevitMainDocumentNode documentNode,
            FlatSceneStateIndex index,
            DomainProject project,
            CancellationToken cancellationToken)
        {
            // The measurement is disposed when the method returns, so the logged time covers the
            // whole awaited bulk fetch.
            using var measurement = new TimeMeasurement(
                "Transport.GetFlatSceneStateBulk for all header-only assets",
                logger);
            await FlatSceneStateIndexTraversal.FetchMissingAssets(documentNode, index, project, transport, flatSceneStateConverter, logger, cancellationToken);
        }

        /// <summary>
        /// Same as the overload above, but takes the numeric project id instead of the project
        /// object.
        /// </summary>
        public async Task FetchMissingAssets(
            RevitMainDocumentNode documentNode,
            FlatSceneStateIndex index,
            long projectId,
            CancellationToken cancellationToken)
        {
            using var measurement = new TimeMeasurement(
                "Transport.GetFlatSceneStateBulk for all header-only assets",
                logger);
            await FlatSceneStateIndexTraversal.FetchMissingAssets(documentNode, index, projectId, transport, flatSceneStateConverter, logger, cancellationToken);
        }

        /// <summary>
        /// If the publishing view itself is among modifiedIds, its categories, detail level and
        /// section box are compared with the last node. Any difference forces a full re-extraction.
        /// Otherwise the change sets are extracted incrementally and merged.
        /// </summary>
        public (RevitMainDocumentNode documentNode, CategoriesStateDiff? categoriesStateDiff) ExtractDelta(
            RevitMainDocumentNode lastDocumentNode,
            DocumentState state,
            ExtractionFilter extractionFilter,
            HashSet<ElementId> addedIds,
            HashSet<ElementId> modifiedIds,
            HashSet<ElementId> deletedIds,
            CancellationToken cancellationToken)
        {
            var publishingView = state.PublishViewManager.PublishingView;
            // A delta needs both a document id and a non-empty geometry asset id.
            if (!state.DocumentId.HasValue || state.GeometryAsset.Id == Guid.Empty)
            {
                throw new InvalidOperationException("Invalid state for delta stream task.");
            }

            CategoriesStateDiff? categoriesStateDiff = null;
            RevitMainDocumentNode? tempDocumentNode = null;
            // The view element showing up as modified is the signal that visibility settings may
            // have changed.
            var isRevitViewUpdated = modifiedIds.Contains(publishingView.Id);
            var doc = state.Document;
            // Computed here because it is needed on both the full path and the delta path.
            var categoriesState = CategoriesState.FromView(publishingView);
            if (isRevitViewUpdated)
            {
                var lastCategoriesState = lastDocumentNode.CategoriesState;
                categoriesStateDiff = CategoriesState.CreateDiff(lastCategoriesState, categoriesState);
                // A null outline stands for "no active section box" when it is compared with the
                // last node's outline.
                var lastSectionBox = publishingView.IsSectionBoxActive
                    ? publishingView.GetSectionBox().GetOutline()
                    : null;
                // Example: diff count 0, the same detail level and the same outline gives false.
                // The view edit then changes nothing visible, and the cheaper delta path is used.
                var isViewModified = categoriesStateDiff.Count > 0;
                isViewModified |= publishingView.DetailLevel != lastCategoriesState.DefaultDetailLevel;
                isViewModified |= lastDocumentNode.Outline.OutlineModified(lastSectionBox);

                if (isViewModified)
                {
                    tempDocumentNode = extractorService.Extract(doc, publishingView, extractionFilter, categoriesState, cancellationToken);
                    // Carries the previous node's unused assets into the freshly extracted node so
                    // they are not lost on a full re-extraction.
                    tempDocumentNode.CopyUnusedAssets(lastDocumentNode);
                    ApplyExtractedModelSettings(tempDocumentNode);
                }
            }

            // Reached when the view was not touched, or was touched without a visible change. In
            // the second case categoriesStateDiff is a non-null diff with zero entries.
            if (tempDocumentNode == null)
            {
                tempDocumentNode = GetDeltaDocumentNode(state, lastDocumentNode, extractionFilter, categoriesState, isRevitViewUpdated,
                    addedIds, modifiedIds, deletedIds, cancellationToken);
            }

            return (tempDocumentNode, categoriesStateDiff);
        }

        /// <summary>
        /// Mutates the caller's three id sets before extracting, so callers see the widened sets
        /// after this call.
        /// </summary>
        private RevitMainDocumentNode GetDeltaDocumentNode(
            DocumentState state,
            RevitMainDocumentNode previousDocumentNode,
            ExtractionFilter extractionFilter,
            CategoriesState categoriesState,
            bool isRevitViewUpdated,
            HashSet<ElementId> addedIds,
            HashSet<ElementId> modifiedIds,
            HashSet<ElementId> deletedIds,
            CancellationToken cancellationToken)
        {
            var publishingView = state.PublishViewManager.PublishingView;
            // Visibility is recomputed only when the view changed, because view edits can show or
            // hide elements whose ids are in no change set.
            if (isRevitViewUpdated)
            {
                GetVisibleElementsChanges(state, previousDocumentNode, publishingView, extractionFilter,
                    addedIds, modifiedIds, deletedIds, cancellationToken);
            }

            // Link load changes are checked on every delta, whether or not the view changed.
            GetLinkRelatedDeltaChanges(state, publishingView, addedIds, modifiedIds, deletedIds, optionsMonitor.CurrentValue.IsZalsavex2, logger);

            // A fresh set, so the UnionWith does not add modified ids into the caller's addedIds.
            // Deleted ids go to the merge separately and are not extracted.
            var elementIds = addedIds.ToHashSet();
            elementIds.UnionWith(modifiedIds);

            var extractedDocumentNode = extractorService.ExtractDelta(elementIds, state.Document, publishingView, extractionFilter,
                categoriesState, cancellationToken);
            // The merge is applied to a node built from previousDocumentNode rather than to
            // previousDocumentNode itself.
            var mergedDocumentNode = new RevitMainDocumentNode(previousDocumentNode);
            documentNodeUpdater.ApplyPartialChanges(extractedDocumentNode, deletedIds, mergedDocumentNode);
            ApplyExtractedModelSettings(mergedDocumentNode);
            return mergedDocumentNode;
        }

        /// <summary>
        /// Sets unit settings and angle to true north for the main document and for each link node,
        /// each read from its own document.
        /// </summary>
        private static void ApplyExtractedModelSettings(RevitMainDocumentNode documentNode)
        {
            documentNode.ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(documentNode.Document);
            documentNode.AngleToTrueNorth = RevitDocumentExtensions.GetAngleToTrueNorth(documentNode.Document);

            foreach (var linkNode in documentNode.Links.Values)
            {
                linkNode.ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(linkNode.Document);
                linkNode.AngleToTrueNorth = RevitDocumentExtensions.GetAngleToTrueNorth(linkNode.Document);
            }
        }

        /// <summary>
        /// Example: the last node held {1,2,3} and {2,3,4} are visible now. Then 4 is added, 1 is
        /// deleted, and 1 is removed from modifiedIds so it is not extracted.
        /// </summary>
        private void GetVisibleElementsChanges(
            DocumentState state,
            RevitMainDocumentNode lastNode,
            View3D publishingView,
            ExtractionFilter extractionFilter,
            HashSet<ElementId> addedIds,
            HashSet<ElementId> modifiedIds,
            HashSet<ElementId> deletedIds,
            CancellationToken cancellationToken)
        {
            // Both plain elements and instances count as previously present. An empty previous
            // node skips the visible-element collection entirely.
            var lastElementIds = lastNode.Elements.Keys.Concat(lastNode.Instances.Keys);
            if (lastElementIds.Any())
            {
                var visibleElements = elementCollectorService.GetForExtraction(state.Document, publishingView, extractionFilter, cancellationToken)
                    .Select(e => e.Id);

                var addedIdsInView = visibleElements.Except(lastElementIds);
                var deletedIdsInView = lastElementIds.Except(visibleElements);

                addedIds.UnionWith(addedIdsInView);
                modifiedIds.ExceptWith(deletedIdsInView);
                deletedIds.UnionWith(deletedIdsInView);
            }
        }

        /// <summary>
        /// Only modified ids that are RevitLinkType elements are inspected. An unloaded link's
        /// instances are marked deleted, or are frozen on the Zalsavex2 path, and a loaded link's
        /// instances in the view are queued as added.
        /// </summary>
        private static void GetLinkRelatedDeltaChanges(DocumentState state, View3D publishingView, HashSet<ElementId> addedIds,
            HashSet<ElementId> modifiedIds, HashSet<ElementId> deletedIds, bool isZalsavex2, ILogger logger)
        {
            var linkTypeFilter = new ElementClassFilter(typeof(RevitLinkType));
            var modifiedLinks = modifiedIds.Where(x => linkTypeFilter.PassesFilter(state.Document, x))
                .Select(x => state.Document.GetElement(x)).OfType<RevitLinkType>().Where(x => x != null);
            foreach (var linkType in modifiedLinks)
            {
                if (linkType.GetLinkedFileStatus() != LinkedFileStatus.Loaded)
                {
                    // Uses a collector over the whole document, not the view, so instances of the
                    // unloaded link are caught even if the view hides them.
                    var unloadedElementIds = GetLinkedElements(new FilteredElementCollector(state.Document), linkType).ToHashSet();
                    if (!isZalsavex2)
                    {
                        deletedIds.UnionWith(unloadedElementIds);
                        continue;
                    }

                    // On the Zalsavex2 path an unloaded link keeps its last-published state: its
                    // instances are removed from all three change sets so the delta neither
                    // deletes nor re-extracts them. Otherwise they are all marked deleted.
                    modifiedIds.ExceptWith(unloadedElementIds);
                    addedIds.ExceptWith(unloadedElementIds);
                    deletedIds.ExceptWith(unloadedElementIds);
                    logger.LogDebug(
                        "Link type {LinkTypeId} was unloaded; keeping its last-published state instead of deleting it.",
                        linkType.Id.ToLong());
                    continue;
                }

                // Uses a collector scoped to the publishing view, so only instances visible there
                // are queued for extraction.
                var loadedElementIds = GetLinkedElements(new FilteredElementCollector(state.Document, publishingView.Id), linkType);
                addedIds.UnionWith(loadedElementIds);
            }
        }

        /// <summary>
        /// Returns the ids of non-type RevitLinkInstance elements whose type id matches the given
        /// link type.
        /// </summary>
        private static IEnumerable<ElementId> GetLinkedElements(FilteredElementCollector fec, RevitLinkType linkType)
        {
            return fec.OfClass(typeof(RevitLinkInstance))
                .WhereElementIsNotElementType()
                .ToElements()
                .OfType<RevitLinkInstance>()
                .Where(x => x.GetTypeId() == linkType.Id)
                .Select(x => x.Id);
        }
    }
}
