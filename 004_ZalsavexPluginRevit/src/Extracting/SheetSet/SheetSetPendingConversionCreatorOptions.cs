using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Carries the data that <see cref="SheetSetPendingConversionsCreator"/> needs to turn collected Revit sheet-set elements into pending Zalsavex conversions.
/// </summary>
internal sealed class SheetSetPendingConversionCreatorOptions
{
    /// <summary>
    /// The Revit SDK document.
    /// </summary>
    public Document Document { get; }

    /// <summary>
    /// The Revit document unique identifier.
    /// </summary>
    public Guid DocumentId { get; }

    /// <summary>
    /// The wrapper asset's unique identifier.
    /// </summary>
    public Guid AssetId { get; }

    /// <summary>
    /// The wrapper asset's user friendly name.
    /// </summary>
    public string AssetName { get; }

    /// <summary>
    /// The unit settings.
    /// </summary>
    public UnitSettings Units { get; }

    /// <summary>
    /// The sheet resolution.
    /// </summary>
    public SheetResolution? SheetResolution { get; }

    /// <summary>
    /// The flag indicating that the wrapper asset should be converted as an asset creation.
    /// </summary>
    public bool ShouldCreateAsset { get; }

    /// <summary>
    /// Reference options being used when converting Revit elements to Zalsavex ones.
    /// </summary>
    public RevitSheetConversionOptions ConversionOptions { get; }

    /// <summary>
    /// Whether the previous used sheet set needs to be cleared.
    /// </summary>
    public bool ClearAsset { get; }

    /// <summary>
    /// The flat scene state of the previously published model. Used to identify stale (missing) objects.
    /// </summary>
    public IReadOnlyList<DomainObject>? FlatSceneState { get; }

    /// <summary>
    /// Initializes the new instance of the <see cref="SheetSetPendingConversionCreatorOptions"/> class.
    /// </summary>
    /// <param name="document">The current Revit document.</param>
    /// <param name="documentId">The Revit document unique identifier.</param>
    /// <param name="assetId">The wrapper asset's unique identifier.</param>
    /// <param name="assetName">The wrapper asset's user friendly name.</param>
    /// <param name="units">The unit settings.</param>
    /// <param name="sheetResolution">The sheet resolution.</param>
    /// <param name="shouldCreateAsset">The flag indicating that the wrapper asset should be converted as an asset creation.</param>
    /// <param name="clearAsset">The flag indicating that the sheet'set should be cleared.</param>
    /// <param name="flatSceneState">The flat scene state of the previously published model for detecting stale objects.</param>
    public SheetSetPendingConversionCreatorOptions(Document document, Guid documentId, Guid assetId, string assetName,
        UnitSettings units, SheetResolution? sheetResolution, bool shouldCreateAsset, bool clearAsset,
        IReadOnlyList<DomainObject>? flatSceneState = null)
    {
        // All required inputs are validated here, so the creator and conversion list can use these
        // properties without null or empty checks.
        Document = document.ThrowIfNull();
        DocumentId = documentId.ThrowIfEmpty();
        AssetId = assetId.ThrowIfEmpty();
        AssetName = assetName.ThrowIfNull();
        Units = units.ThrowIfNull();
        // Sheet resolution may be null and is passed through unchanged to the conversion options.
        SheetResolution = sheetResolution;
        ShouldCreateAsset = shouldCreateAsset;
        ClearAsset = clearAsset;
        // Conversion options are built once from the same document, IDs, units and resolution, so
        // every pending conversion shares one consistent set of references.
        ConversionOptions =
            new RevitSheetConversionOptions(document, documentId, assetId, units, sheetResolution);
        // Null flat scene state disables orphan detection in the creator; an empty list still runs
        // it but finds nothing to delete.
        FlatSceneState = flatSceneState;
    }
}
