using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Produces the sheet difference of a model against a server FSS sheet snapshot.
/// Selected sheets missing from the snapshot are created, selected sheets present in it
/// are updated, and snapshot sheets that are no longer selected are deleted.
/// </summary>
internal sealed class Zalsavex2SheetDiffer
{
    public static Difference<RevitSheetDifference> Diff(
        FlatSceneSheetIndex snapshot,
        IEnumerable<(ElementId SheetId, bool Updated)> selectedSheets,
        Guid modelId)
    {
        snapshot.ThrowIfNull(nameof(snapshot));
        selectedSheets.ThrowIfNull(nameof(selectedSheets));
        modelId.ThrowIfEmpty(nameof(modelId));

        // When a sheet is selected more than once, only its first entry counts, along with that
        // entry's Updated flag.
        HashSet<ElementId> selectedIds = [];
        Difference<RevitSheetDifference> diff = new();

        foreach (var (sheetId, updated) in selectedSheets)
        {
            if (!selectedIds.Add(sheetId))
            {
                continue;
            }

            // A sheet present in the snapshot with a null value is treated as missing and is
            // recreated.
            if (!snapshot.Sheets.TryGetValue(sheetId, out var domainSheet) || domainSheet == null)
            {
                diff.Created.Add(RevitSheetDifference.Create(sheetId, modelId, updated));
            }
            else
            {
                diff.Modified.Add(RevitSheetDifference.Update(sheetId, domainSheet, updated));
            }
        }

        // A sheet is deleted only when no selected entry names it, so selected sheets are never
        // deleted.
        foreach (var (sheetId, domainSheet) in snapshot.Sheets)
        {
            if (!selectedIds.Contains(sheetId) && domainSheet != null)
            {
                diff.Deleted.Add(RevitSheetDifference.Delete(sheetId, domainSheet));
            }
        }

        return diff;
    }
}
