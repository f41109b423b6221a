/*
 * Compares the sheets selected for publishing against the sheet index of a flat scene snapshot and
 * produces create, modify and delete entries. Diff makes one pass over the selection, skipping
 * repeated element IDs, then walks the snapshot and marks every non-null published sheet missing
 * from the selection as deleted. Each entry is built by one of RevitSheetDifference's factory
 * methods, which set the change type, the sheet GUID and the published sheet carried along. A new
 * sheet's GUID is derived from its element ID and the model ID rather than generated at random.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Creates sheet-only deltas against a flat scene snapshot.
/// </summary>
internal sealed class Zalsavex2SheetDiffer
{
    public static Difference<RevitSheetDifference> Diff(
        FlatSceneSheetIndex snapshot,
        IEnumerable<(Autodesk.Revit.DB.ElementId elementId, bool hasTitleBlock)> selectedSheets,
        Guid modelId)
    {
        snapshot.ThrowIfNull(nameof(snapshot));
        selectedSheets.ThrowIfNull(nameof(selectedSheets));
        modelId.ThrowIfEmpty(nameof(modelId));

        var selectedIds = new HashSet<Autodesk.Revit.DB.ElementId>();
        var diff = new Difference<RevitSheetDifference>();

        foreach (var (elementId, hasTitleBlock) in selectedSheets)
        {
            // The first occurrence of an element ID wins, so a later entry for the same ID with a
            // different hasTitleBlock value is ignored.
            if (!selectedIds.Add(elementId))
                continue;

            // A null snapshot entry counts as absent, so that sheet is created rather than
            // modified.
            if (!snapshot.Sheets.TryGetValue(elementId, out var existing) || existing is null)
            {
                diff.Created.Add(RevitSheetDifference.Create(elementId, modelId, hasTitleBlock));
            }
            else
            {
                diff.Modified.Add(RevitSheetDifference.Update(elementId, existing, hasTitleBlock));
            }
        }

        foreach (var sheet in snapshot.Sheets)
        {
            // Null entries are skipped here as well, so they never produce a delete.
            if (!selectedIds.Contains(sheet.Key) && sheet.Value is not null)
            {
                diff.Deleted.Add(RevitSheetDifference.Delete(sheet.Key, sheet.Value));
            }
        }

        return diff;
    }
}

/// <summary>
/// Describes one sheet change. The private constructor rejects a null element ID and an empty sheet
/// GUID, so every instance has both.
/// </summary>
internal sealed class RevitSheetDifference
{
    public Autodesk.Revit.DB.ElementId ElementId { get; }

    public Guid SheetId { get; }

    public DomainChangeType ChangeType { get; }

    public DomainSheet? Published { get; }

    public bool HasTitleBlock { get; }

    /// <summary>
    /// True for modifications whose CURRENT state lost its title block — the case
    /// where the server must also stamp ConvertedAt (its digest-only update can
    /// never report a modification for an emptied digest). A deleted sheet is
    /// excluded: its removal propagates to the DMT through ModelElements, so the
    /// stale snapshot entry is never copied, and the stamp would be rejected
    /// against the root deletion anyway.
    /// </summary>
    public bool IsTitleBlockRemoved =>
        ChangeType == DomainChangeType.Modify
        && !HasTitleBlock
        && Published?.TitleBlockId is Guid titleBlockId
        && titleBlockId != Guid.Empty;

    private RevitSheetDifference(
        Autodesk.Revit.DB.ElementId elementId,
        Guid sheetId,
        DomainChangeType changeType,
        DomainSheet? published,
        bool hasTitleBlock)
    {
        ElementId = elementId.ThrowIfNull(nameof(elementId));
        SheetId = sheetId.ThrowIfEmpty(nameof(sheetId));
        ChangeType = changeType;
        Published = published;
        HasTitleBlock = hasTitleBlock;
    }

    public static RevitSheetDifference Create(
        Autodesk.Revit.DB.ElementId elementId,
        Guid modelId,
        bool hasTitleBlock)
    {
        elementId.ThrowIfNull(nameof(elementId));
        modelId.ThrowIfEmpty(nameof(modelId));

        // The sheet GUID comes from the external ID built from the element ID and the model ID,
        // not from a random GUID.
        var externalId = elementId.ToExternalId(modelId);
        var sheetId = externalId.ToStableGuid();
        return new RevitSheetDifference(
            elementId,
            sheetId,
            DomainChangeType.Create,
            null,
            hasTitleBlock);
    }

    public static RevitSheetDifference Update(
        Autodesk.Revit.DB.ElementId elementId,
        DomainSheet existing,
        bool hasTitleBlock)
    {
        existing.ThrowIfNull(nameof(existing));

        // A modified sheet keeps the published object ID and carries the published sheet, which
        // IsTitleBlockRemoved checks for a non-empty title block ID.
        return new RevitSheetDifference(
            elementId,
            existing.ObjectId,
            DomainChangeType.Modify,
            existing,
            hasTitleBlock);
    }

    public static RevitSheetDifference Delete(
        Autodesk.Revit.DB.ElementId elementId,
        DomainSheet existing)
    {
        existing.ThrowIfNull(nameof(existing));

        // A delete passes hasTitleBlock as false, yet IsTitleBlockRemoved stays false because it
        // only applies to Modify.
        return new RevitSheetDifference(
            elementId,
            existing.ObjectId,
            DomainChangeType.Delete,
            existing,
            false);
    }
}
