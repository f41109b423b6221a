using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Represents changes - Create/Update/Delete - for Revit Sheet elements comparing to previously published ones.
/// </summary>
internal sealed class RevitSheetDifference
{
    /// <summary>
    /// The Revit element ID (sheet), which changed.
    /// </summary>
    public ElementId ElementId { get; }

    /// <summary>
    /// The unique ID of the corresponding Zalsavex model of the Revit Sheet, which changed. The same ID is used
    /// for the Change objects involved in the differences calculating process.
    /// </summary>
    public Guid SheetId { get; }

    /// <summary>
    /// Sheet change types - which object was created/updated/deleted.
    /// </summary>
    public DomainChangeType ChangeType { get; }

    /// <summary>
    /// Gets a published model if exists or null otherwise.
    /// </summary>
    public DomainSheet? Published { get; }

    /// <summary>
    /// Gets a value indicating whether the sheet has a Title Block.
    /// </summary>
    public bool HasTitleBlock { get; }

    /// <summary>
    /// Gets a value indicating whether the differences represent a sheet that uses to have a titleblock
    /// that is removed now.
    /// </summary>
    public bool IsTitleBlockRemoved =>
        ChangeType == DomainChangeType.Update && !HasTitleBlock && Published?.TitleBlockId is { } titleBlockId &&
        titleBlockId != Guid.Empty;

    /// <summary>
    /// Every factory funnels through here, so a null element ID or an empty sheet ID never reaches
    /// a difference; the sheet ID is the key the change objects share.
    /// </summary>
    private RevitSheetDifference(ElementId elementId, Guid sheetId, DomainChangeType changeType, DomainSheet? published,
        bool hasTitleBlock)
    {
        ElementId = elementId.ThrowIfNull();
        SheetId = sheetId.ThrowIfEmpty();
        ChangeType = changeType;
        Published = published;
        HasTitleBlock = hasTitleBlock;
    }

    /// <summary>
    /// Creates a new instance of <see cref="RevitSheetDifference"/> in case we need to create a new model,
    /// we don't have yet in our storage.
    /// </summary>
    /// <param name="elementId">The Revit element ID.</param>
    /// <param name="modelId">The document unique Id.</param>
    /// <param name="hasTitleBlock">Title block existence flag.</param>
    public static RevitSheetDifference Create(ElementId elementId, Guid modelId, bool hasTitleBlock)
    {
        elementId.ThrowIfNull();
        modelId.ThrowIfEmpty();

        // A new sheet's ID is derived from the element ID and document ID, so the same sheet in
        // the same document maps to the same ID on every run and a later update can find it.
        return new RevitSheetDifference(elementId, elementId.ToExternalId(modelId).ToStableGuid(), DomainChangeType.Create, null, hasTitleBlock);
    }

    /// <summary>
    /// Creates a new instance of <see cref="RevitSheetDifference"/> in case we need to update an existing model,
    /// we have in our storage.
    /// </summary>
    /// <param name="elementId">The Revit element ID.</param>
    /// <param name="existing">The existing model.</param>
    /// <param name="hasTitleBlock">Title block existence flag.</param>
    public static RevitSheetDifference Update(ElementId elementId, DomainSheet existing, bool hasTitleBlock)
    {
        existing.ThrowIfNull();

        // Updates keep the published object's ID instead of re-deriving it, so the change targets
        // the stored model even if derivation inputs differ.
        return new RevitSheetDifference(elementId, existing.ObjectId, DomainChangeType.Update, existing, hasTitleBlock);
    }

    /// <summary>
    /// Creates a new instance of <see cref="RevitSheetDifference"/> in case we need to delete an existing model,
    /// we have in our storage.
    /// </summary>
    /// <param name="elementId">The Revit element ID.</param>
    /// <param name="existing">The existing model.</param>
    public static RevitSheetDifference Delete(ElementId elementId, DomainSheet existing)
    {
        existing.ThrowIfNull();

        // A deleted sheet reports no title block; IsTitleBlockRemoved is false for deletes anyway
        // because it requires an Update.
        return new RevitSheetDifference(elementId, existing.ObjectId, DomainChangeType.Delete, existing, false);
    }
}
