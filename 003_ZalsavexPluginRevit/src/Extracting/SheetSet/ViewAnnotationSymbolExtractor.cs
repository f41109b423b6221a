using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Parameter = Autodesk.Revit.DB.Parameter;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Extracts section, elevation, callout and level markers visible in each host view and records
/// them as links from that view and from the sheet viewports showing it to the view each marker
/// points to.
/// </summary>
internal static class ViewAnnotationSymbolExtractor
{
    /// <summary>
    /// Both ends are checked because a level may show its bubble at either end, and one visible
    /// bubble is enough to emit the level.
    /// </summary>
    private static readonly DatumEnds[] DatumBubbleEnds = [DatumEnds.End0, DatumEnds.End1];

    /// <summary>
    /// Prefers "number/name", then the number alone, then the fallback or the view's own name; for
    /// example number "A5" and name "Section 1" give "A5/Section 1", and an empty number gives the
    /// fallback.
    /// </summary>
    private static string FormatName(View referencedView, string? fallbackName = null)
    {
        var viewNumber = GetParameterValueString(referencedView, BuiltInParameter.VIEW_NUMBER);
        var viewName = GetParameterValueString(referencedView, BuiltInParameter.VIEW_NAME);

        return string.IsNullOrEmpty(viewNumber) || string.IsNullOrEmpty(viewName)
            ? string.IsNullOrEmpty(viewNumber)
                ? fallbackName ?? referencedView.Name ?? string.Empty
                : viewNumber
            : viewNumber + "/" + viewName;
    }

    /// <summary>
    /// Falls back to an empty index on failure, so every marker test then fails and only level
    /// markers and reference callouts can still be emitted.
    /// </summary>
    private static MarkerViewIndex TryBuildMarkerViewIndex(Document document, ILogger logger)
    {
        try
        {
            return MarkerViewIndex.Build(document);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to build the marker view index.");
            return MarkerViewIndex.Empty;
        }
    }

    /// <inheritdoc cref="BuildSectionElevationViewerIndexes"/>
    private static (Dictionary<ElementId, ViewSection> SectionsByViewerId,
        Dictionary<ElementId, ViewSection> ElevationsByViewerId) TryBuildSectionElevationViewerIndexes(
        Document document, ElementCategoryFilter viewerCategoryFilter, MarkerViewIndex markerViewIndex,
        ILogger logger)
    {
        // A failure yields empty lookups instead of aborting, so the other extraction steps still
        // run.
        try
        {
            return BuildSectionElevationViewerIndexes(document, viewerCategoryFilter, markerViewIndex);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to build section and elevation viewer indexes.");
            return (new Dictionary<ElementId, ViewSection>(), new Dictionary<ElementId, ViewSection>());
        }
    }

    /// <inheritdoc cref="BuildCalloutViewerIndex"/>
    private static Dictionary<ElementId, View> TryBuildCalloutViewerIndex(
        Document document, ElementCategoryFilter viewerCategoryFilter, MarkerViewIndex markerViewIndex,
        ILogger logger)
    {
        // A failure yields an empty lookup so extraction continues without callouts.
        try
        {
            return BuildCalloutViewerIndex(document, viewerCategoryFilter, markerViewIndex);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to build callout viewer index.");
            return [];
        }
    }

    /// <summary>
    /// Builds a lookup of viewer markers to sections and elevations keyed by element ID,
    /// each marker mapping to the section or elevation view it defines.
    /// Only passes through non-template <see cref="ViewSection"/> views and checks
    /// their <see cref="ViewFamilyType"/> to differentiate sections (<see cref="ViewFamily.Section"/>)
    /// from elevations (<see cref="ViewFamily.Elevation"/>).
    /// </summary>
    private static (Dictionary<ElementId, ViewSection> SectionsByViewerId,
        Dictionary<ElementId, ViewSection> ElevationsByViewerId) BuildSectionElevationViewerIndexes(
            Document document, ElementCategoryFilter viewerCategoryFilter, MarkerViewIndex markerViewIndex)
    {
        var sectionByViewerId = new Dictionary<ElementId, ViewSection>();
        var elevationByViewerId = new Dictionary<ElementId, ViewSection>();

        // Templates are skipped because they are never targets of a marker.
        foreach (var viewSection in document.GetElementsByPredicate<ViewSection>(s => !s.IsTemplate))
        {
            if (document.GetElement(viewSection.GetTypeId()) is not ViewFamilyType viewFamilyType)
            {
                continue;
            }

            var viewerLookup = viewFamilyType.ViewFamily switch
            {
                ViewFamily.Section => sectionByViewerId,
                ViewFamily.Elevation => elevationByViewerId,
                _ => null        // ignore this ViewSection as it's a 'detail' type or something else
            };

            if (viewerLookup == null)   // ignore this ViewSection as it's a 'detail' type or something else
            {
                continue;
            }

            // Collect elevation and section markers
            foreach (var viewerId in viewSection.GetDependentElements(viewerCategoryFilter))
            {
                // Dependent elements of the view may include viewers that do not define it, so
                // only markers that the index records as defining this view are kept.
                if (markerViewIndex.IsMarkerOf(viewerId, viewSection.Id))
                {
                    // A later view overwrites an earlier one for the same marker, so each marker
                    // maps to one view.
                    viewerLookup[viewerId] = viewSection;
                }
            }
        }

        return (sectionByViewerId, elevationByViewerId);
    }

    /// <summary>
    /// Builds a lookup of viewer markers to callout views keyed by element ID, each marker
    /// mapping to the callout view it defines. The viewer category marker is
    /// <see cref="BuiltInCategory.OST_Viewers"/>
    /// </summary>
    private static Dictionary<ElementId, View> BuildCalloutViewerIndex(Document document,
        ElementCategoryFilter viewerCategoryFilter,
        MarkerViewIndex markerViewIndex)
    {
        var calloutByViewerId = new Dictionary<ElementId, View>();

        // Sheets are excluded since they are not targets for annotation symbols.
        foreach (var candidateView in document.GetElementsByPredicate<View>(v => !v.IsTemplate &&
            v is not ViewSheet && v.IsCallout))
        {
            foreach (var viewerId in candidateView.GetDependentElements(viewerCategoryFilter))
            {
                if (markerViewIndex.IsMarkerOf(viewerId, candidateView.Id))
                {
                    calloutByViewerId[viewerId] = candidateView;
                }
            }
        }

        return calloutByViewerId;
    }

    /// <summary>
    /// Emits section, elevation, and callout annotation symbols for non-level viewer markers visible in <paramref name="hostView"/>.
    /// Marked <paramref name="emittedViewerIds"/> are skipped so they are not duplicated by
    /// level markers or reference-callout extraction steps.
    /// </summary>
    private static void ExtractViewerAnnotationSymbols(View hostView,
        Dictionary<ElementId, ViewSection> sectionByViewerId,
        Dictionary<ElementId, ViewSection> elevationByViewerId,
        Dictionary<ElementId, View> calloutByViewer,
        AnnotationSymbolCollector collector,
        HashSet<ElementId> emittedViewerIds)
    {
        // With all three lookups empty no viewer can match, so the collector query is skipped.
        if (sectionByViewerId.Count == 0 && elevationByViewerId.Count == 0 && calloutByViewer.Count == 0)
        {
            return;
        }

        // Find like this with instance of 'viewer' category and IsNotElement type to account for viewer could be family type
        foreach (var markerInHostView in new FilteredElementCollector(hostView.Document, hostView.Id)
            .WhereElementIsNotElementType()
            .OfCategory(BuiltInCategory.OST_Viewers)
            .ToElements())
        {
            var viewerId = markerInHostView.Id;

            // The order section, elevation, callout decides which target wins if a marker appears
            // in more than one lookup.
            if (sectionByViewerId.TryGetValue(viewerId, out var section))
            {
                // Recording the ID lets the reference-callout step skip markers already emitted
                // here.
                emittedViewerIds.Add(viewerId);
                collector.Add(hostView, section, viewerId, FormatName(section));
            }
            else if (elevationByViewerId.TryGetValue(viewerId, out var elevation))
            {
                emittedViewerIds.Add(viewerId);
                collector.Add(hostView, elevation, viewerId, FormatName(elevation));
            }
            else if (calloutByViewer.TryGetValue(viewerId, out var callout) &&
                     callout.IsCallout && callout.GetCalloutParentId() == hostView.Id)
            {
                emittedViewerIds.Add(viewerId);
                collector.Add(hostView, callout, viewerId, FormatName(callout));
            }
        }
    }

    /// <summary>
    /// Emits level annotation symbols for each level in the host view whose bubble is visible there,
    /// targeting the level's associated plan view.
    /// </summary>
    private static void ExtractLevelAnnotationSymbols(View hostView, AnnotationSymbolCollector collector)
    {
        var document = hostView.Document;

        // Just grab all the 'levels', and find which one is showing in the host view
        foreach (var level in new FilteredElementCollector(document, hostView.Id)
            .OfClass(typeof(Level))
            .Cast<Level>())
        {
            // Levels without an associated plan view have no target and are skipped.
            var associatedPlanViewId = level.FindAssociatedPlanViewId();

            if (associatedPlanViewId == ElementId.InvalidElementId)
            {
                continue;
            }

            if (document.GetElement(associatedPlanViewId) is not View referencedView)
            {
                continue;
            }

            var hasVisibleBubble = DatumBubbleEnds.Any(end => TryIsLevelBubbleVisible(level, hostView, end));

            if (!hasVisibleBubble)
            {
                continue;
            }

            // The level name is the fallback when the plan view has no number.
            collector.Add(hostView, referencedView, level.Id, FormatName(referencedView, level.Name));
        }
    }

    /// <summary>
    /// Emits remaining reference-callout annotation symbols visible in <paramref name="hostView"/>
    /// that have not already been extracted through a viewer marker or level marker.
    /// </summary>
    private static void ExtractReferenceCalloutAnnotationSymbols(View hostView,
        HashSet<ElementId> emittedViewerIds,
        AnnotationSymbolCollector collector)
    {
        var document = hostView.Document;

        foreach (var calloutId in hostView.GetReferenceCallouts())
        {
            // Add returns false for IDs already emitted by the viewer step, and also blocks
            // repeats within this view's own callout list.
            if (!emittedViewerIds.Add(calloutId))
            {
                continue;
            }

            var calloutElement = document.GetElement(calloutId);

            if (calloutElement == null || !TryResolveReferencedViewFromViewer(document, calloutElement,
                out var referencedView))
            {
                continue;
            }

            if (referencedView != null)
            {
                collector.Add(hostView, referencedView, calloutId, FormatName(referencedView));
            }
        }
    }

    /// <summary>
    /// Resolves the view referenced by <paramref name="viewer"/>, ignoring view templates and sheets.
    /// </summary>
    private static bool TryResolveReferencedViewFromViewer(Document document, Element viewer,
        out View? referencedView)
    {
        referencedView = null;
        // An invalid ID means the element references no view.
        var referencedViewId = ReferenceableViewUtils.GetReferencedViewId(document, viewer.Id);

        if (referencedViewId == ElementId.InvalidElementId)
        {
            return false;
        }

        if (document.GetElement(referencedViewId) is not View view || view.IsTemplate || view is ViewSheet)
        {
            // templates and sheets are not targets for annotation symbols
            return false;
        }

        referencedView = view;

        return true;
    }

    /// <summary>
    /// Lookup of the views each marker (viewer, callout or level head) helps to define, keyed by marker element ID.
    /// </summary>
    private sealed class MarkerViewIndex
    {
        private readonly Dictionary<ElementId, HashSet<ElementId>> viewIdsByMarkerId;

        private MarkerViewIndex(Dictionary<ElementId, HashSet<ElementId>> viewIdsByMarkerId)
        {
            this.viewIdsByMarkerId = viewIdsByMarkerId;
        }

        /// <summary>
        /// Builds a lookup of view markers keyed by element ID, each mapping to the set of views
        /// that marker helps to define. The Revit API cost is paid once per marker instead of
        /// once per candidate view.
        /// </summary>
        public static MarkerViewIndex Build(Document document)
        {
            var markerViews = new Dictionary<ElementId, HashSet<ElementId>>();

            using var viewFilter = new ElementClassFilter(typeof(View));

            foreach (var marker in new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_Viewers)
                .ToElements())
            {
                // Every marker in the document gets an entry, even with no dependent views, so its
                // set is empty rather than missing.
                markerViews[marker.Id] = marker.GetDependentElements(viewFilter).ToHashSet();
            }

            return new MarkerViewIndex(markerViews);
        }

        public bool IsMarkerOf(ElementId markerId, ElementId viewId) =>
            viewIdsByMarkerId.TryGetValue(markerId, out var viewIds) && viewIds.Contains(viewId);

        public static MarkerViewIndex Empty { get; } = new(new Dictionary<ElementId, HashSet<ElementId>>());
    }

    /// <summary>
    /// An ArgumentException, raised when the bubble cannot be queried in this view, counts as not
    /// visible.
    /// </summary>
    private static bool TryIsLevelBubbleVisible(Level level, View hostView, DatumEnds datumEnd)
    {
        try
        {
            return level.IsBubbleVisibleInView(datumEnd, hostView);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Missing or valueless parameters yield an empty string, which FormatName treats as absent.
    /// </summary>
    private static string GetParameterValueString(Element element, BuiltInParameter builtInParameter) =>
        element.TryGetParameter(builtInParameter, out var parameter) && parameter!.HasValue
            ? parameter.AsValueString() ?? string.Empty
            : string.Empty;

    public static IReadOnlyList<SheetSetAnnotationSymbolEntry> ExtractForHostViews(Document document,
        IEnumerable<View> hostViews,
        Guid sheetSetAssetId,
        SheetSetCollectedModel model,
        ILogger logger,
        IStreamProgressReporter progressReporter)
    {
        document.ThrowIfNull(nameof(document));
        hostViews.ThrowIfNull(nameof(hostViews));
        sheetSetAssetId.ThrowIfEmpty(nameof(sheetSetAssetId));
        model.ThrowIfNull(nameof(model));
        logger.ThrowIfNull(nameof(logger));
        progressReporter.ThrowIfNull(nameof(progressReporter));

        // Null views are dropped and duplicates by ID are collapsed, keeping the first, so each
        // host view is processed and counted once.
        var viewsToProcess = hostViews.Where(v => v != null)
            .GroupBy(v => v.Id)
            .Select(g => g.First()).ToArray();

        progressReporter.ReportAnnotationExtractionStarted(viewsToProcess.Length, ConversionType.Sheets);

        // The finished report is in finally so progress is closed even if extraction throws.
        try
        {
            using var timeMeasurement = new TimeMeasurement("View annotation symbol extraction", logger);
            using var viewerCategoryFilter = new ElementCategoryFilter(BuiltInCategory.OST_Viewers);
            var collector = new AnnotationSymbolCollector(sheetSetAssetId, model);
            var markerViewIndex = TryBuildMarkerViewIndex(document, logger);
            var (sectionByViewerId, elevationByViewerId) = TryBuildSectionElevationViewerIndexes(document,
                viewerCategoryFilter, markerViewIndex, logger);
            var calloutByViewer = TryBuildCalloutViewerIndex(document, viewerCategoryFilter, markerViewIndex, logger);

            // Lookups are built once above and shared by all host views.
            for (var i = 0; i < viewsToProcess.Length; i++)
            {
                var hostView = viewsToProcess[i];
                progressReporter.ReportAnnotationExtracted(i + 1, viewsToProcess.Length,
                    hostView.Id.ToString(), hostView.Name ?? string.Empty, ConversionType.Sheets);

                try
                {
                    // viewer markers already emitted in this host view, so reference callouts don't repeat them
                    var emittedViewerIds = new HashSet<ElementId>();

                    // Viewer extraction must run before reference callouts so its emitted IDs are
                    // known and not repeated.
                    ExtractViewerAnnotationSymbols(hostView, sectionByViewerId, elevationByViewerId, calloutByViewer,
                        collector, emittedViewerIds);
                    ExtractLevelAnnotationSymbols(hostView, collector);
                    ExtractReferenceCalloutAnnotationSymbols(hostView, emittedViewerIds, collector);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to extract view annotation symbols for host view {HostViewId}.",
                        hostView.Id);
                }
            }

            logger.LogDebug("Extracted {AnnotationSymbolCount} view annotation symbols.", collector.Entries.Count);

            return collector.Entries;
        }
        finally
        {
            progressReporter.ReportAnnotationExtractionFinished(viewsToProcess.Length, ConversionType.Sheets);
        }
    }

    /// <summary>
    /// Collects deduped annotation symbol entries.
    /// </summary>
    private sealed class AnnotationSymbolCollector(Guid sheetSetAssetId, SheetSetCollectedModel model)
    {
        private readonly HashSet<Guid> publishedAnnotationZalsavexIds = [];

        private readonly List<SheetSetAnnotationSymbolEntry> entries = [];

        /// <summary>
        /// Several viewports may show one view, so this is a lookup rather than a dictionary.
        /// </summary>
        private readonly ILookup<ElementId, SheetSetViewportEntry> viewportsByViewId =
            model.Viewports.ToLookup(viewport => viewport.ViewId);
        public IReadOnlyList<SheetSetAnnotationSymbolEntry> Entries => entries;

        /// <summary>
        /// Adds entries for the host view and for each viewport showing it, targeting the referenced view.
        /// </summary>
        /// <param name="hostView">The view containing the annotation symbol</param>
        /// <param name="referencedView">The view the annotation symbol targets</param>
        /// <param name="annotationSymbolElementId">Element ID of the marker</param>
        /// <param name="name">Display name of the target</param>
        public void Add(View hostView, View referencedView, ElementId annotationSymbolElementId, string name)
        {
            // Self-references are dropped, as are targets with neither a view asset ID nor a
            // viewport.
            if (referencedView.Id == hostView.Id ||
                !TryResolveViewReferenceZalsavexId(referencedView.Id, out var viewReferenceZalsavexId))
            {
                return;
            }

            // A host with no view asset ID can still get entries through its viewports below.
            if (model.ViewAssetZalsavexIds.TryGetValue(hostView.Id, out var viewAssetZalsavexId))
            {
                // Host is a view
                TryAdd(annotationSymbolElementId, name, $"h{hostView.Id.ToLong()}", viewAssetZalsavexId,
                    viewReferenceZalsavexId);
            }

            foreach (var viewportEntry in viewportsByViewId[hostView.Id])
            {
                // Host is also on a sheet, add a viewport entry too
                TryAdd(annotationSymbolElementId, name,
                    $"h{hostView.Id.ToLong()}-vp{viewportEntry.ViewportId.ToLong()}",
                    viewportEntry.ViewportZalsavexId, viewReferenceZalsavexId);
            }
        }

        /// <summary>
        /// Adds an entry unless one with the same annotation ID was already added.
        /// </summary>
        /// <param name="annotationSymbolElementId">element ID of the symbol</param>
        /// <param name="name">Display name of the target</param>
        /// <param name="externalIdSuffix">appended to external ID</param>
        /// <param name="containerZalsavexId">ID of the view or viewport hosting the symbol</param>
        /// <param name="viewReferenceId">The referenced asset ID</param>
        private void TryAdd(ElementId annotationSymbolElementId, string name, string externalIdSuffix,
            Guid containerZalsavexId, Guid viewReferenceId)
        {
            var entry = new SheetSetAnnotationSymbolEntry(annotationSymbolElementId, name, sheetSetAssetId,
                externalIdSuffix, containerZalsavexId, viewReferenceId);

            // Entries with an AnnotationZalsavexId already seen are dropped, so a marker reached by
            // several steps is recorded once.
            if (publishedAnnotationZalsavexIds.Add(entry.AnnotationZalsavexId))
            {
                entries.Add(entry);
            }
        }

        /// <summary>
        /// Resolves the asset ID of the referenced view, falling back to the first viewport showing it.
        /// </summary>
        /// <param name="referencedViewElementId">View ElementId</param>
        /// <param name="zalsavexId">Asset ID of the view or viewport</param>
        private bool TryResolveViewReferenceZalsavexId(ElementId referencedViewElementId, out Guid zalsavexId)
        {
            if (model.ViewAssetZalsavexIds.TryGetValue(referencedViewElementId, out zalsavexId))
            {
                return true;
            }

            // When the view has no asset ID of its own, the first viewport showing it stands in as
            // the target.
            var viewportEntry = viewportsByViewId[referencedViewElementId].FirstOrDefault();
            // Guid.Empty is returned only together with false.
            zalsavexId = viewportEntry?.ViewportZalsavexId ?? Guid.Empty;
            return viewportEntry != null;
        }
    }
}
