/*
 * Carries the state that extractors share during a run: the main document and its 3D view, a
 * geometry cache, cancellation, the coordinator, flags and an optional section box filter. The
 * public constructor builds a cache whose options use the main view. It also builds a lazy index
 * of the main document's link instances, keyed by linked document. CreateContextForLink copies
 * everything but swaps in a fresh cache and shares the same lazy index, so that index is built at
 * most once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

public class ExtractorContext
{
    private readonly Lazy<Dictionary<RevitLinkedDocumentKey, RevitLinkInstance>> hostLinkInstancesByKey;

    public Document MainDocument { get; }
    public View3D MainView { get; }
    public GeometryElementCache GeometryElementCache { get; }
    public CancellationToken CancellationToken { get; }
    public IExtractionCoordinator? Coordinator { get; }
    public BoundingBoxIsInsideFilter? SectionBoxFilter { get; }

    /// <summary>Zalsavex 2.0 supports multi-level linked documents; legacy 1.x hosts for those crash.</summary>
    public bool IsZalsavex2 { get; }

    public bool NativeGeometryExport { get; }

    public ExtractorContext(Document mainDocument, View3D mainView, IExtractionCoordinator coordinator, bool isZalsavex2,
        CancellationToken cancellationToken = default, bool nativeGeometryExport = false)
        : this(mainDocument, mainView, coordinator, new() { View = mainView }, new(() => IndexHostLinkInstances(mainDocument)), isZalsavex2,
            cancellationToken, nativeGeometryExport)
    {
        // Only this constructor sets SectionBoxFilter; contexts made by CreateContextForLink have
        // none. An active section box with an empty outline also gives no filter.
        if (MainView.IsSectionBoxActive)
        {
            var outline = MainView.GetSectionBox().GetOutline();
            // The true argument inverts the filter, so elements whose bounding box is not fully
            // inside the outline pass it.
            SectionBoxFilter = outline.IsEmpty ? null : new BoundingBoxIsInsideFilter(outline, true);
        }
    }

    private ExtractorContext(Document mainDocument, View3D mainView, IExtractionCoordinator coordinator, Autodesk.Revit.DB.Options options,
        Lazy<Dictionary<RevitLinkedDocumentKey, RevitLinkInstance>> hostLinkInstancesByKey, bool isZalsavex2,
        CancellationToken cancellationToken, bool nativeGeometryExport)
    {
        MainDocument = mainDocument;
        MainView = mainView;
        Coordinator = coordinator;
        GeometryElementCache = new(options);
        CancellationToken = cancellationToken;
        IsZalsavex2 = isZalsavex2;
        NativeGeometryExport = nativeGeometryExport;
        this.hostLinkInstancesByKey = hostLinkInstancesByKey;
    }

    // Cached GeometryElements are view-specific, so a linked document gets its own cache,
    // built with options that take only the main view's detail level.
    public ExtractorContext CreateContextForLink()
    {
        // The coordinator, cancellation token, flags and the shared lazy index carry over
        // unchanged.
        return new(MainDocument, MainView, Coordinator, new() { DetailLevel = MainView.DetailLevel },
            hostLinkInstancesByKey, IsZalsavex2, CancellationToken, NativeGeometryExport);
    }

    // Lets a nested (doubly linked) model be extracted from a host link instance that shows
    // the same document.
    public RevitLinkInstance? FindHostLinkInstance(RevitLinkedDocumentKey key)
    {
        // The first call on any context sharing the index builds it, and later calls on all of
        // them reuse it.
        return hostLinkInstancesByKey.Value.TryGetValue(key, out var instance) ? instance : null;
    }

    private static Dictionary<RevitLinkedDocumentKey, RevitLinkInstance> IndexHostLinkInstances(Document mainDocument)
    {
        var instances = new Dictionary<RevitLinkedDocumentKey, RevitLinkInstance>();
        foreach (var instance in new FilteredElementCollector(mainDocument).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var key = RevitLinkedDocumentKey.Create(instance.GetLinkDocument());
            // Instances whose linked document yields no key are left out of the index.
            if (key == null)
            {
                continue;
            }

            // The first instance per key wins, except that a non-nested instance replaces a nested
            // one; among several of the same kind the earliest stays.
            if (!instances.TryGetValue(key, out var existing) ||
                (!IsNestedLinkInstance(mainDocument, instance) && IsNestedLinkInstance(mainDocument, existing)))
            {
                instances[key] = instance;
            }
        }

        return instances;
    }

    /// <summary>
    /// Nested status comes from the instance's type; an id that does not resolve to a RevitLinkType
    /// counts as not nested.
    /// </summary>
    private static bool IsNestedLinkInstance(Document document, RevitLinkInstance instance)
    {
        return document.GetElement(instance.GetTypeId()) is RevitLinkType linkType && linkType.IsNestedLink;
    }
}
