/*
 * Builds and updates the Revit document node that is streamed as geometry, and rebuilds the
 * published flat scene state so the two can be compared. A full extraction runs the extractor on
 * the main thread, using categories read fresh from the publishing view. A delta extraction does a
 * full re-extraction when the view's categories, detail level or section box changed. Otherwise it
 * extracts only the added and modified elements and merges them, along with the deletions, into a
 * new node built from the previous one. Every node produced gets unit settings and the true-north
 * angle from its own document and from each link. Family symbol collection and the fetching of
 * missing assets are separate steps that callers invoke on a node after extraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Streaming
{
  /// <summary>
  /// Central service responsible for collecting and processing Revit geometry data via Zalsavex context.
  /// </summary>
  internal class GeometryCollectingService
  {
    /// <summary>
    /// Shared by snapshot conversion and by missing-asset fetching, so both produce index entries
    /// the same way.
    /// </summary>
    private readonly FlatSceneStateConverter flatSceneStateConverter;
    private readonly ExtractorService extractorService;
    private readonly ElementCollectorService elementCollectorService;
    private readonly RevitDocumentNodeUpdater documentNodeUpdater;
    /// <summary>
    /// Runs Revit API work on the main thread and returns its result synchronously.
    /// </summary>
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    /// <summary>
    /// Read through CurrentValue on each call, so a changed IsZalsavex2 setting applies from the
    /// next extraction onward.
    /// </summary>
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly ITransport transport;
    private readonly RevitTransactionsService transactionsService;
    private readonly ILogger<GeometryCollectingService> logger;

    public GeometryCollectingService(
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
      this.flatSceneStateConverter = flatSceneStateConverter;
      this.extractorService = extractorService;
      this.elementCollectorService = elementCollectorService;
      this.documentNodeUpdater = documentNodeUpdater;
      this.mainThreadDispatcher = mainThreadDispatcher;
      this.optionsMonitor = optionsMonitor;
      this.transport = transport;
      this.transactionsService = transactionsService;
      this.logger = logger;
    }

    /// <summary>
    /// Extracts the flat scene state for an authored document (thin wrapper around the project overload).
    /// </summary>
    public async Task<FlatSceneStateExtractionResult> ExtractFlatSceneState(DocumentState state, CancellationToken cancellationToken)
    {
      // Fails fast because the project overload needs a project to rebuild the snapshot; the
      // document's own geometry asset id becomes the asset to rebuild.
      if (state.Project == null)
      {
        throw new InvalidOperationException("Document state has no project.");
      }

      return await ExtractFlatSceneState(state.Project, state.GeometryAsset.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the model snapshot of the given asset and converts its flat scene state into an index.
    /// </summary>
    public async Task<FlatSceneStateExtractionResult> ExtractFlatSceneState(
      DomainProject project,
      Guid assetId,
      CancellationToken cancellationToken,
      IReadOnlyCollection<Guid> linkedModelIds = null)
    {
      // A new rebuilder is created on each call, so no snapshot state carries over between
      // extractions.
      var snapshot = new RevitModelSnapshotRebuilder(transport, PluginFacade.GetLogger<RevitModelSnapshotRebuilder>());
      await snapshot.Reconstruct(project, assetId, optionsMonitor.CurrentValue.IsZalsavex2, cancellationToken, linkedModelIds)
        .ConfigureAwait(false);

      // Materialized once so the converter, the invalidation step and the returned result all work
      // on the same list.
      var flatSceneState = snapshot.FlatSceneState.ToList();
      var index = flatSceneStateConverter.ConvertToIndex(flatSceneState, assetId, linkedModelIds);
      // Element versions touched by Zalsavex-side changes are invalidated in the index so those
      // elements are not taken as unchanged.
      ZalsavexSidePluginChangeHandler.InvalidateModifiedElementVersions(index, flatSceneState, snapshot.ZalsavexSideChanges);
      return new FlatSceneStateExtractionResult(index, flatSceneState, snapshot.ZalsavexSideChanges);
    }

    /// <summary>
    /// Extracts the Revit document node.
    /// </summary>
    public RevitMainDocumentNode ExtractDocumentNode(DocumentState state, ExtractionFilter extractionFilter, CancellationToken cancellationToken)
    {
      return ExtractDocumentNode(state.Document, state.PublishViewManager.PublishingView, extractionFilter, cancellationToken);
    }

    /// <summary>
    /// Extracts the Revit document node from the Revit document and view.
    /// </summary>
    public RevitMainDocumentNode ExtractDocumentNode(Document document, View3D publishingView, ExtractionFilter extractionFilter, CancellationToken cancellationToken)
    {
      // Both the category read and the extraction touch the Revit API, so they run together inside
      // one main-thread call.
      var documentNode = mainThreadDispatcher.Invoke(() =>
      {
        // categoriesState is refreshed directly on the view.
        // Don't use document state categories state, because we need to refresh it.
        var categoriesState = CategoriesState.FromView(publishingView);
        return extractorService.Extract(document, publishingView, extractionFilter, categoriesState, cancellationToken);
      });

      // A null result is turned into an exception so callers never receive a node without settings
      // applied.
      if (documentNode == null)
      {
        throw new InvalidOperationException("Geometry extraction did not return a document node.");
      }

      ApplyExtractedModelSettings(documentNode);
      return documentNode;
    }

    /// <summary>
    /// Collects all <see cref="Symbol"/>s used in a <see cref="RevitDocumentNode"/>.
    /// </summary>
    public async Task CollectFamilySymbolReferences(RevitMainDocumentNode documentNode, AsyncActionExternalEvent? externalEvent, CancellationToken cancellationToken)
    {
      // Nothing to resolve when the node has no symbols and no links, so the Revit round trip is
      // skipped.
      if (documentNode.Symbols.Count == 0 && documentNode.Links.Count == 0)
      {
        return;
      }

      // The collector runs inside a callback, so any exception is captured here and logged after
      // the call instead of being thrown; extraction goes on without the reference data.
      Exception? collectionException = null;
      // With an external event the collection is awaited through Revit's event queue; without one
      // it runs synchronously through the dispatcher.
      if (externalEvent != null)
      {
        await externalEvent.RaiseAsync(() =>
        {
          try
          {
            RevitFamilySymbolReferenceCollector.Collect(documentNode, transactionsService, logger);
          }
          catch (Exception ex)
          {
            collectionException = ex;
          }
        }, cancellationToken);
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
    /// Gets the <see cref="CategoriesStateDiff"/> between the categories stored in the view metadata of the
    /// index's top-level asset and the categories of the <see cref="RevitMainDocumentNode"/>.
    /// </summary>
    public static CategoriesStateDiff? GetCategoryVisibility(RevitMainDocumentNode documentNode, FlatSceneStateIndex index)
    {
      // Stays null when the top-level asset has no Revit view metadata, which callers can tell
      // apart from an empty diff.
      CategoriesStateDiff? categoriesDiff = null;
      var externalProperties = index.TopLevelAsset.ExternalProperties;
      if (externalProperties?.RevitViewMetadata != null)
      {
        var categoriesState = CategoriesState.FromMetadata(externalProperties.RevitViewMetadata);
        var nodeCategories = documentNode.CategoriesState;
        // The diff runs from the stored categories to the node's categories, so it describes what
        // changed since the asset was published.
        categoriesDiff = CategoriesState.CreateDiff(categoriesState, nodeCategories);
      }

      return categoriesDiff;
    }

    /// <summary>
    /// Fetches the header-only assets of the index that are still missing through the transport.
    /// </summary>
    public async Task FetchMissingAssets(RevitMainDocumentNode documentNode, FlatSceneStateIndex index, DomainProject project, CancellationToken cancellationToken)
    {
      // Both overloads differ only in how the project is identified; the timing wraps the whole
      // bulk fetch.
      using (new TimeMeasurement("Transport.GetFlatSceneStateBulk for all header-only assets", logger))
      {
        await FlatSceneStateIndexTraversal
          .FetchMissingAssets(documentNode, index, project, transport, flatSceneStateConverter, logger, cancellationToken);
      }
    }

    /// <summary>
    /// Overload taking the raw project id.
    /// </summary>
    public async Task FetchMissingAssets(RevitMainDocumentNode documentNode, FlatSceneStateIndex index, long projectId, CancellationToken cancellationToken)
    {
      using (new TimeMeasurement("Transport.GetFlatSceneStateBulk for all header-only assets", logger))
      {
        await FlatSceneStateIndexTraversal
          .FetchMissingAssets(documentNode, index, projectId, transport, flatSceneStateConverter, logger, cancellationToken);
      }
    }

    /// <summary>
    /// Delta to <paramref name="lastDocumentNode"/>: added, modified (base or instance) and deleted ids.
    /// </summary>
    public (RevitMainDocumentNode DocumentNode, CategoriesStateDiff? CategoriesDiff) ExtractDelta(
        RevitMainDocumentNode lastDocumentNode,
        DocumentState state,
        ExtractionFilter extractionFilter,
        HashSet<ElementId> addedIds,
        HashSet<ElementId> modifiedIds,
        HashSet<ElementId> deletedIds,
        CancellationToken cancellationToken
      )
    {
      var publishingView = state.PublishViewManager.PublishingView;
      // A delta needs a known document and a real geometry asset; an empty asset id means nothing
      // was published to diff against.
      if (state.DocumentId == null || state.GeometryAsset.Id == Guid.Empty)
      {
        throw new InvalidOperationException("Invalid state for delta stream task.");
      }

      CategoriesStateDiff? categoriesDiff = null;
      RevitMainDocumentNode? documentNode = null;
      // The publishing view appears in the modified set when its own settings change, and that is
      // the only signal used for view changes here.
      var isRevitViewUpdated = modifiedIds.Contains(publishingView.Id);
      var document = state.Document;
      // Read from the view on every call and passed to both the full path and the partial path, so
      // the extraction always reflects the current visibility.
      var categoriesState = CategoriesState.FromView(publishingView);
      if (isRevitViewUpdated)
      {
        var lastCategoriesState = lastDocumentNode.CategoriesState;
        categoriesDiff = CategoriesState.CreateDiff(lastCategoriesState, categoriesState);
        var sectionBoxOutline = publishingView.IsSectionBoxActive ? publishingView.GetSectionBox().GetOutline() : null;
        // Any one of these triggers a full re-extraction. For example, the category diff may be
        // empty while the detail level moved from Coarse to Fine; the full path still runs. An
        // inactive section box yields a null outline, which is compared against the last outline.
        if (categoriesDiff.Count > 0 ||
            publishingView.DetailLevel != lastCategoriesState.DefaultDetailLevel
            || lastDocumentNode.Outline.OutlineModified(sectionBoxOutline)
        )
        {
          documentNode = extractorService.Extract(document, publishingView, extractionFilter, categoriesState, cancellationToken);
          // Assets from the last node that the new extraction did not produce are carried over
          // into the fresh node.
          documentNode.CopyUnusedAssets(lastDocumentNode);
          ApplyExtractedModelSettings(documentNode);
        }
      }

      // Reached when the view did not change, or when it changed without affecting categories,
      // detail level or section box.
      if (documentNode == null)
      {
        documentNode = GetDeltaDocumentNode(state, lastDocumentNode, extractionFilter, categoriesState, isRevitViewUpdated, addedIds,
          modifiedIds, deletedIds, cancellationToken);
      }

      // The categories diff is non-null whenever the view was updated, even if the partial path
      // built the node.
      return (documentNode, categoriesDiff);
    }

    /// <summary>
    /// Extracts the delta document node based on added, modified, and deleted Revit element IDs.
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
        CancellationToken cancellationToken
      )
    {
      var publishingView = state.PublishViewManager.PublishingView;
      // A view change that did not force full extraction can still move elements in or out of
      // view, so the three id sets are adjusted before extraction.
      if (isRevitViewUpdated)
      {
        GetVisibleElementsChanges(state, previousDocumentNode, publishingView, extractionFilter, addedIds, modifiedIds, deletedIds, cancellationToken);
      }

      // This call and the visibility step before it modify the caller's id sets in place.
      GetLinkRelatedDeltaChanges(state, publishingView, addedIds, modifiedIds, deletedIds, optionsMonitor.CurrentValue.IsZalsavex2, logger);
      // A copy of the added ids, so the union does not change the caller's set; modified elements
      // are re-extracted exactly like new ones.
      var added = addedIds.ToHashSet();
      added.UnionWith(modifiedIds);
      var deltaNode = extractorService.ExtractDelta(added, state.Document, publishingView, extractionFilter, categoriesState, cancellationToken);
      // The delta and the deletions are applied to a new node built from the previous one, not to
      // the previous node directly.
      var documentNode = new RevitMainDocumentNode(previousDocumentNode);
      documentNodeUpdater.ApplyPartialChanges(deltaNode, deletedIds, documentNode);
      ApplyExtractedModelSettings(documentNode);
      return documentNode;
    }

    /// <summary>
    /// Fills unit settings and true-north angle for the main node and every link, each from its own
    /// Document.
    /// </summary>
    private static void ApplyExtractedModelSettings(RevitMainDocumentNode documentNode)
    {
      documentNode.ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(documentNode.Document);
      documentNode.AngleToTrueNorth = documentNode.Document.GetAngleToTrueNorth();

      foreach (var link in documentNode.Links.Values)
      {
        link.ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(link.Document);
        link.AngleToTrueNorth = link.Document.GetAngleToTrueNorth();
      }
    }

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
      // Compare against the combined element and instance ids of the last node.
      var extractedIds = lastNode.Elements.Keys.Concat(lastNode.Instances.Keys);
      // With an empty last node there is nothing to compare, so the sets stay as given. For
      // example, if the last node has ids {1,2} and the view now yields {2,3}, then 3 is added,
      // and 1 is removed from modified and added to deleted.
      if (extractedIds.Any())
      {
        var allExtractableIds = elementCollectorService.GetForExtraction(state.Document, publishingView, extractionFilter, cancellationToken)
          .Select(e => e.Id);
        var newVisibleElements = allExtractableIds.Except(extractedIds);
        var newHiddenElements = extractedIds.Except(allExtractableIds);
        addedIds.UnionWith(newVisibleElements);
        modifiedIds.ExceptWith(newHiddenElements);
        deletedIds.UnionWith(newHiddenElements);
      }
    }

    private static void GetLinkRelatedDeltaChanges(DocumentState state, View3D publishingView, HashSet<ElementId> addedIds, HashSet<ElementId> modifiedIds,
        HashSet<ElementId> deletedIds, bool isZalsavex2, ILogger? logger)
    {
      // Selects the modified ids that are link types, since a change to a link type affects its
      // instances rather than itself.
      var linkTypeFilter = new ElementClassFilter(typeof(RevitLinkType));
      var linkTypes = modifiedIds.Where(x => linkTypeFilter.PassesFilter(state.Document, x))
        .Select(x => state.Document.GetElement(x)).OfType<RevitLinkType>().Where(x => x != null).ToList();
      foreach (var linkType in linkTypes)
      {
        // A link type whose file is not loaded contributes no current instances; with isZalsavex2 its
        // instance ids are stripped from all three sets so the delta leaves the last-published
        // link untouched, otherwise every instance of that type is marked deleted.
        if (linkType.GetLinkedFileStatus() != LinkedFileStatus.Loaded)
        {
          // A link type that is merely unloaded keeps its last-published state, so no delta may touch it.
          if (isZalsavex2)
          {
            // Each set gets its own collector so that every exclusion runs its own document-wide
            // query.
            modifiedIds.ExceptWith(GetLinkedElements(new FilteredElementCollector(state.Document), linkType));
            addedIds.ExceptWith(GetLinkedElements(new FilteredElementCollector(state.Document), linkType));
            deletedIds.ExceptWith(GetLinkedElements(new FilteredElementCollector(state.Document), linkType));
            logger?.LogDebug("Link type {LinkTypeId} was unloaded; keeping its last-published state instead of deleting it.", linkType.Id.ToLong());
            continue;
          }

          // Without IsZalsavex2, every instance of the unloaded type anywhere in the document is
          // reported deleted.
          deletedIds.UnionWith(GetLinkedElements(new FilteredElementCollector(state.Document), linkType));
          continue;
        }

        // For a loaded link only instances visible in the publishing view are collected, and they
        // are re-added so the link's content is extracted again.
        var fec = new FilteredElementCollector(state.Document, publishingView.Id);
        var instances = GetLinkedElements(fec, linkType);
        addedIds.UnionWith(instances);
      }
    }

    /// <summary>
    /// Returns the ids of placed link instances, not types, whose type id matches the given link
    /// type, filtered from whatever scope the collector was created with.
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
