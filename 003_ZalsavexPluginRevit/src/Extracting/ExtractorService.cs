/*
 * Builds a RevitMainDocumentNode tree from a Revit document, either for every collected element or
 * only for a set of changed element ids. Both paths create a fresh ExtractorContext from the
 * current option values. They make a root node that shares the context's geometry cache. Then they
 * pass each collected element through the coordinator into a writer that wraps that root.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Revit.Extracting.Extractors;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Options;
using System.Collections.Generic;
using System.Threading;

namespace Zalsavex.Plugin.Revit.Extracting
{
	public sealed class ExtractorService(
		ElementCollectorService elementCollectorService,
		IExtractionCoordinator extractionCoordinator,
		IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
		IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor)
	{
		private readonly ElementCollectorService elementCollectorService = elementCollectorService;
		private readonly IExtractionCoordinator extractionCoordinator = extractionCoordinator;
		private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor = coreOptionsMonitor;
		private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor = revitOptionsMonitor;

		public RevitMainDocumentNode Extract(Document document, View3D activeView, ExtractionFilter filter, CategoriesState categoriesState, CancellationToken cancellationToken = default)
		{
			IEnumerable<Autodesk.Revit.DB.Element> collectedElements = elementCollectorService.GetForExtraction(document, activeView, filter, cancellationToken);

			// Options are read through CurrentValue on each call, so a configuration change takes
			// effect at the next extraction, not one already in progress.
			ExtractorContext context = new(document, activeView, extractionCoordinator, coreOptionsMonitor.CurrentValue.IsZalsavex2, cancellationToken, revitOptionsMonitor.CurrentValue.NativeGeometryExport);
			// The root takes the context's GeometryElementCache and, when the context has a
			// section box filter, that filter's bounding box; without a filter the bounds are
			// null.
			RevitMainDocumentNode rootNode = new(document, context.GeometryElementCache, categoriesState, context.SectionBoxFilter?.GetBoundingBox());
			ExtractedNodesWriter extractedNodesWriter = new(rootNode);

			// Elements are enumerated under the cancellation token, and every top-level element
			// gets null arguments. The coordinator swallows per-element failures unless
			// cancellation was requested, so the returned root can lack elements that failed.
			collectedElements.WithCancellation(cancellationToken).ForEach(e => extractionCoordinator.ExtractElement(e, null, extractedNodesWriter, context));

			return rootNode;
		}

		public RevitMainDocumentNode ExtractDelta(HashSet<ElementId> deltaIds, Document document, View3D activeView, ExtractionFilter filter, CategoriesState categoriesState, CancellationToken cancellationToken = default)
		{
			// An already-cancelled call throws here, before any context is built or any elements
			// are collected.
			cancellationToken.ThrowIfCancellationRequested();

			ExtractorContext context = new(document, activeView, extractionCoordinator, coreOptionsMonitor.CurrentValue.IsZalsavex2, cancellationToken, revitOptionsMonitor.CurrentValue.NativeGeometryExport);

			// With an empty id set nothing is collected. The returned root gets a second argument
			// built from activeView alone instead of the context's GeometryElementCache.
			if (deltaIds.Count == 0)
				return new(document, new(activeView), categoriesState, context.SectionBoxFilter?.GetBoundingBox());

			// The collector overload that takes deltaIds limits what is extracted; from here on
			// the steps mirror Extract.
			IEnumerable<Autodesk.Revit.DB.Element> collectedElements = elementCollectorService.GetForExtraction(deltaIds, document, activeView, filter, cancellationToken);

			RevitMainDocumentNode rootNode = new(document, context.GeometryElementCache, categoriesState, context.SectionBoxFilter?.GetBoundingBox());
			ExtractedNodesWriter extractedNodesWriter = new(rootNode);

			collectedElements.WithCancellation(cancellationToken).ForEach(e => extractionCoordinator.ExtractElement(e, null, extractedNodesWriter, context));

			return rootNode;
		}
	}
}
