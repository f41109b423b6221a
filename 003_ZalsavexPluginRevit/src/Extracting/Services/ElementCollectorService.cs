/*
 * Gathers the Revit elements to extract for a view. The two host entry points funnel into
 * GetFilteredElements; a null id set means a full extraction and a set means a delta. Each result
 * joins three parts: the elements matching the main filter in the view, the elements matching the
 * exclusion filter across the document (optionally trimmed by the section box and to shown rooms),
 * and the published levels. GetForExtractionFromLinked does the same for one link instance and
 * removes duplicates through one shared id set. Results are built with Concat and Where, so part
 * of the filtering runs only when the caller enumerates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Options;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalsavex.Plugin.Core.Extensions;
using CorePluginOptions = Zalsavex.Plugin.Core.Options.CorePluginOptions;

namespace Zalsavex.Plugin.Revit.Extracting.Services;

/// <summary>
/// The option monitors are read on each call, so option changes apply to the next collection; the
/// PerfTracer is optional and the timing scopes are skipped when it is null.
/// </summary>
public class ElementCollectorService(
	IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
	IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor,
	ILogger<ElementCollectorService> logger,
	PerfTracer? perfTracer = null)
{
	private readonly PerfTracer? perfTracer = perfTracer;
	private readonly ILogger<ElementCollectorService> logger = logger;
	private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor = coreOptionsMonitor;
	private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor = revitOptionsMonitor;

	public IEnumerable<Element> GetForExtraction(
		Document document,
		View activeView,
		ExtractionFilter filter,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		// A null id set tells GetFilteredElements not to limit the result to given ids.
		return this.GetFilteredElements(null, document, activeView, filter, cancellationToken);
	}

	public IEnumerable<Element> GetForExtraction(
		HashSet<ElementId> elementIds,
		Document document,
		View activeView,
		ExtractionFilter filter,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		// The scope closes on return, so work deferred to enumeration, such as the Where filters
		// and PartiallyVisibleInstances, is not timed.
		using (this.perfTracer?.Scope("CollectElements delta"))
		{
			return this.GetFilteredElements(elementIds, document, activeView, filter, cancellationToken);
		}
	}

	public IEnumerable<Element> GetForExtractionFromLinked(
		Document mainDocument,
		ElementId viewId,
		ExtractionFilter filter,
		RevitLinkInstance linkInstance,
		Document? linkDocument,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		using (this.perfTracer?.Scope("CollectElementsForLinkedDocument"))
		{
			// The three-argument collector yields the linked document's elements as seen in the
			// host view through this link instance.
			var main = new FilteredElementCollector(mainDocument, viewId, linkInstance.Id)
				.WherePasses(filter.MainFilter);

			// Without a loaded link document only the view-scoped elements are returned: no
			// exclusions, nested links or levels.
			if (linkDocument is null)
			{
				return ToElements(main, cancellationToken);
			}

			// The sequences below share this set, and HashSet.Add returns false for an id already
			// taken. The first sequence in the Concat order (main, exclusions, nested links,
			// levels) keeps an element, and later copies are dropped.
			var seenIds = new HashSet<ElementId>();

			var linkMain = ToElements(main, cancellationToken)
				.Where(e => seenIds.Add(e.Id));

			// The exclusion filter runs over the whole linked document, but only elements passing
			// IsDocumentScopeElement are kept. No section box check is made here.
			IEnumerable<Element> linkExclusions = filter.HasExclusion
				? new FilteredElementCollector(linkDocument)
					.WherePasses(filter.ExclusionFilter)
					.Where(IsDocumentScopeElement)
					.Where(element => seenIds.Add(element.Id))
				: Enumerable.Empty<Element>();

			// Host link instances visible in the view, used below to decide whether a nested
			// link's host copy is shown.
			var visibleHostLinkIds = new FilteredElementCollector(mainDocument, viewId)
				.OfClass(typeof(RevitLinkInstance))
				.ToElementIds()
				.ToHashSet();

			// Nested link instances inside the linked document are kept only when their host copy
			// is among the visible host links.
			var nestedLinks = new FilteredElementCollector(linkDocument)
				.OfClass(typeof(RevitLinkInstance))
				.Cast<RevitLinkInstance>()
				.Where(nested => this.IsShownInHost(linkInstance, nested, viewId, visibleHostLinkIds))
				.Cast<Element>()
				.Where(e => seenIds.Add(e.Id));

			var linkedLevels = this.CollectLinkedLevels(mainDocument, viewId, linkDocument, seenIds);

			return linkMain.Concat(linkExclusions).Concat(nestedLinks).Concat(linkedLevels);
		}
	}

	private bool IsShownInHost(
		RevitLinkInstance containingPlacement,
		RevitLinkInstance nestedInstance,
		ElementId viewId,
		HashSet<ElementId> visibleHostLinkIds)
	{
		// A nested link instance is shown only when its host copy is visible in the host view.
		var copy = NestedLinkHostCopies.Find(containingPlacement, nestedInstance);
		// A copy that is missing or not visible falls through to the diagnostics below, and the
		// result is false.
		if (copy is not null && visibleHostLinkIds.Contains(copy.Id))
		{
			return true;
		}

		// These values feed only the debug message. Each is null when the view or the host copy
		// cannot be found, so the log shows why the copy was not visible.
		var view = containingPlacement.Document.GetElement(viewId) as View;
		var isHidden = view is not null ? copy?.IsHidden(view) : null;
		var isCategoryHidden = view is not null && copy?.Category is not null
			? view.GetCategoryHidden(copy.Category.Id)
			: (bool?)null;

		logger.LogDebug(
			"Nested link instance {NestedInstanceId} '{NestedInstanceName}' of link {LinkInstanceId} is not shown in the host. Host copy {HostCopyId} '{HostCopyName}', hidden {IsHidden}, category hidden {IsCategoryHidden}.",
			nestedInstance.Id.ToLong(),
			nestedInstance.Name,
			containingPlacement.Id.ToLong(),
			copy?.Id.ToLong(),
			copy?.Name,
			isHidden,
			isCategoryHidden);

		return false;
	}

	private IEnumerable<Element> GetFilteredElements(
		HashSet<ElementId>? elementIds,
		Document document,
		View activeView,
		ExtractionFilter filter,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();

		// View-scoped collection: only elements visible in the active view that pass the main
		// filter.
		var collector = new FilteredElementCollector(document, activeView.Id)
			.WherePasses(filter.MainFilter);

		// For a delta, the view-scoped result is further limited to the changed ids.
		if (elementIds != null)
		{
			var idFilter = new ElementIdSetFilter(elementIds);
			collector = collector.WherePasses(idFilter);
		}

		var performanceBottleneck = ToElements(collector, cancellationToken);

		// Levels of the published rooms, passed on to the level collection.
		HashSet<ElementId>? publishedRoomLevelIds = null;

		if (filter.HasExclusion)
		{
			// Exclusion elements are collected from the document, not the view. In a delta they
			// are limited to the given ids.
			var exclusionElements = CollectExclusionElements(document, elementIds, activeView, filter);

			// Room selection happens only in 3D views with room boundary publishing on. Otherwise
			// publishedRoomLevelIds stays null, and the level collection falls back to all rooms
			// of the document.
			if (activeView is View3D && this.revitOptionsMonitor.CurrentValue.PublishRoomBoundaries)
			{
				using var _ = new TimeMeasurement("Find rooms to export", logger);
				exclusionElements = SelectPublishedRooms(document, activeView, exclusionElements, out publishedRoomLevelIds);
			}

			performanceBottleneck = performanceBottleneck.Concat(exclusionElements);
		}

		// Levels are appended in both branches; CollectHostLevels returns none when the
		// IsZalsavex2 option is off.
		performanceBottleneck = performanceBottleneck.Concat(
			CollectHostLevels(document, activeView, elementIds, publishedRoomLevelIds));

		if (this.logger.IsEnabled(LogLevel.Debug))
		{
			// Enumerating for this log runs the whole sequence once before the caller enumerates
			// it again.
			var types = performanceBottleneck.Select(e => e.GetType().Name).Distinct();
			this.logger.LogDebug("[EXTRACTORS] Used types:\n  - {Types}\n", string.Join("\n  - ", types));
		}

		return performanceBottleneck;
	}

	private static IEnumerable<Element> CollectExclusionElements(
		Document document,
		HashSet<ElementId>? elementIds,
		View activeView,
		ExtractionFilter filter)
	{
		// A fresh collector is built for each use, because WherePasses narrows the collector it is
		// applied to. Reusing one collector would make allElements already filtered by the section
		// box.
		FilteredElementCollector NewCollector() => (elementIds != null
			? new FilteredElementCollector(document, elementIds)
			: new FilteredElementCollector(document))
			.WherePasses(filter.ExclusionFilter);

		// Exclusion filters are based on the model's BoundingBoxXYZ. Geometry outside the model's section box will not be pruned. Because of that we have to add those manually.
		if (activeView is not View3D view3D || !view3D.IsSectionBoxActive)
		{
			return NewCollector().ToElements();
		}

		var outline = view3D.GetSectionBox().GetOutline();

		var insideFilter = new BoundingBoxIsInsideFilter(outline);
		var intersectsFilter = new BoundingBoxIntersectsFilter(outline);

		// If an element is either inside or intersects the outline, it is partially visible in the view and needs to be exported.
		var partiallyVisibleFilter = new LogicalOrFilter(insideFilter, intersectsFilter);

		var allElements = NewCollector().ToElements();
		var insideSectionBox = NewCollector()
			.WherePasses(partiallyVisibleFilter)
			.ToElementIds()
			.ToHashSet();
		// Document-scope elements are kept regardless of the box; others are kept only when their
		// bounding box lies inside or crosses the section box outline.
		return allElements.Where(element => IsDocumentScopeElement(element) || insideSectionBox.Contains(element.Id));
	}

	/// <summary>
	/// Non-room elements pass through unchanged and in order. A room is dropped when the view does
	/// not show its phase, or when it belongs to a design option that is not shown. Rooms in the
	/// main model, with no design option, are subject only to the phase check. The levels of the
	/// kept rooms are reported through levelIds.
	/// </summary>
	private static List<Element> SelectPublishedRooms(
		Document document,
		View activeView,
		IEnumerable<Element> elements,
		out HashSet<ElementId> levelIds)
	{
		// Rooms are published only when their phase and design option are shown in the view.
		var shownOptions = ResolveShownDesignOptionIds(document, activeView);
		levelIds = [];
		var published = new List<Element>();

		foreach (var element in elements)
		{
			if (element is not Room room)
			{
				published.Add(element);

				continue;
			}

			if (!activeView.IsRoomPhaseShown(room))
			{
				continue;
			}

			if (shownOptions is not null && room.DesignOption is { } option && !shownOptions.Contains(option.Id))
			{
				continue;
			}

			published.Add(room);

			if (room.LevelId != ElementId.InvalidElementId)
			{
				levelIds.Add(room.LevelId);
			}
		}

		return published;
	}

	/// <summary>
	/// Resolves the design option shown per option set: the primary option, unless the view shows
	/// elements of another option of that set.
	/// </summary>
	/// <returns>Ids of the shown design options, or null when the document has no design options.</returns>
	private static HashSet<ElementId>? ResolveShownDesignOptionIds(Document document, View activeView)
	{
		var options = new FilteredElementCollector(document)
			.OfClass(typeof(DesignOption))
			.Cast<DesignOption>()
			.ToList();

		if (options.Count == 0)
		{
			return null;
		}

		var designSetIds = new Dictionary<ElementId, ElementId>();

		// First pass: each option set maps to its primary option. When a set has several
		// primaries, the first one enumerated is kept.
		foreach (var option in options.Where(option => option.IsPrimary))
		{
			var designSetId = ReadOptionSetId(option);

			if (designSetId != ElementId.InvalidElementId && !designSetIds.ContainsKey(designSetId))
			{
				designSetIds[designSetId] = option.Id;
			}
		}

		// Second pass: any option with at least one element in the view replaces its set's entry.
		// For example, set S with primary A and secondary B maps to B when B's elements appear in
		// the view, and to A when they do not. If several options of one set have elements, the
		// last one enumerated wins.
		foreach (var option in options)
		{
			var designSetId = ReadOptionSetId(option);

			// Options whose set id cannot be read take no part in either pass.
			if (designSetId == ElementId.InvalidElementId)
			{
				continue;
			}

			var filter = new ElementDesignOptionFilter(option.Id);
			var countInView = new FilteredElementCollector(document, activeView.Id)
				.WherePasses(filter)
				.GetElementCount();

			if (countInView > 0)
			{
				designSetIds[designSetId] = option.Id;
			}
		}

		return designSetIds.Values.ToHashSet();
	}

	/// <summary>
	/// Yields InvalidElementId when the option has no set id parameter or it holds no id.
	/// </summary>
	private static ElementId ReadOptionSetId(DesignOption option) =>
		option.get_Parameter(BuiltInParameter.OPTION_SET_ID)?.AsElementId() ?? ElementId.InvalidElementId;

	private static bool IsDocumentScopeElement(Element element) => NativeElementTypes.IsNativeElementType(element);

	/// <summary>
	/// Nested family instances and members of multistory stairs are removed, and the root instances
	/// of nested ones are appended by PartiallyVisibleInstances. The token is passed on for
	/// enumeration.
	/// </summary>
	private static IEnumerable<Element> ToElements(FilteredElementCollector collector, CancellationToken token) =>
		collector.ToElements()
			.WithCancellation(token)
			.Where(e => !ShouldBeSkipped(e))
			.Concat(PartiallyVisibleInstances(collector));

	private static IEnumerable<Element> PartiallyVisibleInstances(FilteredElementCollector collector)
	{
		// LINQ OfType enumerates the collector again, and the instances query is enumerated twice
		// below.
		var instances = collector.OfType<FamilyInstance>();

		var alreadyVisible = instances
			.Where(i => i.SuperComponent == null)
			.Select(i => i.Id)
			.ToHashSet();

		var partiallyVisible = instances
			.Where(i => i.SuperComponent != null)
			.Select(i => i.GetRootInstance());

		foreach (var instance in partiallyVisible)
		{
			// Each root is yielded at most once, and never when it already appears as a top-level
			// instance. Example: if only children C1 and C2 of root R pass the filter, R is
			// yielded once; if R passes too, nothing is added.
			if (!alreadyVisible.Contains(instance.Id))
			{
				alreadyVisible.Add(instance.Id);
				yield return instance;
			}
		}
	}

	private IEnumerable<Element> CollectHostLevels(
		Document document,
		View publishingView,
		HashSet<ElementId>? elementIds,
		HashSet<ElementId>? publishedRoomLevelIds)
	{
		// Levels are collected only when the IsZalsavex2 option is on; otherwise neither host nor
		// linked collection adds any.
		if (!this.coreOptionsMonitor.CurrentValue.IsZalsavex2)
		{
			return Enumerable.Empty<Element>();
		}

		var levels = CollectPublishedLevels(
			document,
			publishingView,
			this.revitOptionsMonitor.CurrentValue.PublishRoomBoundaries,
			this.revitOptionsMonitor.CurrentValue.NativeGeometryExport,
			publishedRoomLevelIds);

		// A delta only carries the levels among its element ids.
		if (elementIds != null)
		{
			// The full level set is computed first and then reduced to the ids in the delta.
			levels = levels.Where(level => elementIds.Contains(level.Id));
		}

		return levels;
	}

	private IEnumerable<Element> CollectLinkedLevels(
		Document hostDocument,
		ElementId viewId,
		Document linkDocument,
		HashSet<ElementId> seenIds)
	{
		// The view comes from the host document, so CollectVisibleLevelIds takes its
		// linked-document path for linkDocument.
		if (!this.coreOptionsMonitor.CurrentValue.IsZalsavex2 || hostDocument.GetElement(viewId) is not View linkView)
		{
			return Enumerable.Empty<Element>();
		}

		// No delta here: all published levels of the linked document are collected.
		return CollectPublishedLevels(
				linkDocument,
				linkView,
				this.revitOptionsMonitor.CurrentValue.PublishRoomBoundaries,
				this.revitOptionsMonitor.CurrentValue.NativeGeometryExport,
				publishedRoomLevelIds: null)
			.Where(level => seenIds.Add(level.Id));
	}

	/// <summary>
	/// Levels to publish alongside the exported elements: the levels visible in the publishing view plus
	/// the levels used by published rooms and, for native geometry export, by host elements.
	/// </summary>
	internal static IEnumerable<Element> CollectPublishedLevels(
		Document document,
		View publishingView,
		bool publishRooms,
		bool nativeGeometryExport,
		HashSet<ElementId>? publishedRoomLevelIds)
	{
		// Visible levels and used levels are merged into one id set, so a level found by both
		// counts once.
		var levelIds = CollectVisibleLevelIds(document, publishingView);

		levelIds.UnionWith(CollectUsedLevelIds(document, publishRooms, nativeGeometryExport, publishedRoomLevelIds));

		// Guards the id-set collector, which the Revit API rejects when given an empty id
		// collection.
		if (levelIds.Count == 0)
		{
			return Enumerable.Empty<Element>();
		}

		// OfClass(Level) drops any collected id that does not belong to a level.
		return new FilteredElementCollector(document, levelIds)
			.OfClass(typeof(Level))
			.ToElements();
	}

	private static HashSet<ElementId> CollectVisibleLevelIds(Document document, View publishingView)
	{
		// When the view belongs to the same document, levels are read directly from the view
		// scope.
		if (document.Equals(publishingView.Document))
		{
			return new FilteredElementCollector(document, publishingView.Id)
				.OfClass(typeof(Level))
				.ToElementIds()
				.ToHashSet();
		}

		// A linked document's levels are visible through the host view's link instances of that document.
		return CollectVisibleLinkedLevelIds(document, publishingView);
	}

	/// <summary>
	/// Ids of the linked document's levels shown in the view through any of its link instances.
	/// </summary>
	private static HashSet<ElementId> CollectVisibleLinkedLevelIds(Document linkDocument, View publishingView)
	{
		// Ids are merged across every visible instance of the same linked document, so several
		// placements of one link add each level once.
		var levels = new HashSet<ElementId>();
		var hostDocument = publishingView.Document;

		foreach (var element in new FilteredElementCollector(hostDocument, publishingView.Id)
			.OfClass(typeof(RevitLinkInstance)))
		{
			// Instances of other linked documents, or whose link is not loaded, are skipped.
			if (element is not RevitLinkInstance instance || instance.GetLinkDocument() is not { } instanceDocument
				|| !instanceDocument.Equals(linkDocument))
			{
				continue;
			}

			foreach (var id in new FilteredElementCollector(hostDocument, publishingView.Id, instance.Id)
				.OfClass(typeof(Level))
				.ToElementIds())
			{
				levels.Add(id);
			}
		}

		return levels;
	}

	/// <summary>
	/// Levels referenced by published rooms and, for native geometry export, by walls, floors, ceilings and roofs.
	/// </summary>
	private static HashSet<ElementId> CollectUsedLevelIds(
		Document document,
		bool publishRooms,
		bool nativeGeometryExport,
		HashSet<ElementId>? publishedRoomLevelIds)
	{
		// Room levels come from the already selected rooms when given; otherwise, with room
		// publishing on, from every placed room of the document.
		var used = new HashSet<ElementId>();

		// Already selected published rooms know their levels; otherwise all rooms of the document are considered.
		if (publishedRoomLevelIds != null)
		{
			used.UnionWith(publishedRoomLevelIds);
		}
		else if (publishRooms)
		{
			foreach (var room in new FilteredElementCollector(document)
				.OfCategory(BuiltInCategory.OST_Rooms)
				.WhereElementIsNotElementType()
				.Cast<Room>())
			{
				if (room.LevelId != ElementId.InvalidElementId)
				{
					used.Add(room.LevelId);
				}
			}
		}

		// Host objects are inspected only for native geometry export.
		if (!nativeGeometryExport)
		{
			return used;
		}

		foreach (var element in new FilteredElementCollector(document)
			.OfClass(typeof(HostObject))
			.WhereElementIsNotElementType())
		{
			switch (element)
			{
				case Wall wall:
					AddWallConstraintLevelIds(wall, used);
					break;
				// Floors, ceilings and roofs contribute their own LevelId when it is valid; other
				// host objects contribute nothing.
				case HostObject { LevelId: var levelId } host when levelId != ElementId.InvalidElementId && host is Floor or Ceiling or RoofBase:
					used.Add(levelId);
					break;
			}
		}

		return used;
	}

	// Base and top level constraints.
	private static void AddWallConstraintLevelIds(Wall wall, HashSet<ElementId> used)
	{
		// Both the base and the top constraint are read from parameters; a missing parameter or an
		// invalid id adds nothing.
		var baseId = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;

		if (baseId != ElementId.InvalidElementId)
		{
			used.Add(baseId);
		}

		var topId = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId;

		if (topId != ElementId.InvalidElementId)
		{
			used.Add(topId);
		}
	}

	/// <summary>
	/// Elements skipped here are still reached indirectly: nested family instances through their
	/// root instance in PartiallyVisibleInstances.
	/// </summary>
	private static bool ShouldBeSkipped(Element element) => element switch
	{
		// Instances deeper in a component tree are displayed via their root instance
		FamilyInstance { SuperComponent: not null } => true,

		// Stairs that are part of a multistory stairs.
		Stairs stairs when stairs.MultistoryStairsId != ElementId.InvalidElementId => true,

		_ => false
	};
}
