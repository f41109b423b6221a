using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Holds the result of <see cref="SheetSetModelCollector.CollectModel"/>: pending
/// <see cref="ViewSheet"/> and <see cref="Viewport"/> elements to convert, mappings from Revit
/// view IDs to stable change IDs, and <see cref="SheetAsset"/> rows to delete.
/// </summary>
internal sealed class SheetSetCollectedModel
{
    /// <summary>
    /// Documents output order: sheets and views derived from visible sheet assignments (for display order).
    /// </summary>
    public List<SheetSetViewEntry> OrderedViews { get; } = [];

    /// <summary>
    /// Maps each pending view element to its published model identifier (same value as <see cref="SheetSetViewEntry.ZalsavexId"/>) for viewport links.
    /// </summary>
    public Dictionary<ElementId, Guid> ViewAssetZalsavexIds { get; } = [];

    /// <summary>
    /// Viewport links: viewport vs. sheet, plus stable Zalsavex IDs for both.
    /// </summary>
    public List<SheetSetViewportEntry> Viewports { get; } = [];

    /// <summary>
    /// All View Annotations used in sheets and included in the sheet set
    /// </summary>
    public List<SheetSetAnnotationSymbolEntry> AnnotationSymbols { get; } = [];

    /// <summary>
    /// Previously published views and sheets that are to be deleted.
    /// </summary>
    public List<SheetAsset> ViewsToDelete { get; } = [];
}
