using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
///  Extends the base <see cref="Zalsavex.Plugin.Core.Extracting.PendingConversionsList"/> class to send also data about
///  the processed Revit document ID and the processed wrapper asset ID.
/// </summary>
internal class SheetSetPendingConversionList(Guid documentId) : Zalsavex.Plugin.Core.Extracting.PendingConversionsList
{
    /// <summary>
    /// Every wrapper asset conversion stamps this document ID into its external properties, so an
    /// empty ID is rejected at construction.
    /// </summary>
    private readonly Guid documentId = documentId.ThrowIfEmpty();

    public void AddWrapperAsset(string assetName, Guid assetId, DomainChangeType changeType)
    {
        // The asset name serves as both name and display name, and the asset is typed as a sheet
        // set sourced from Revit.
        var conversion = new RevitAssetConversion(assetName, assetId, assetName, "ViewSheetSet", changeType,
            GetAssetExternalProperties(documentId),
            SourcePropertiesProvider.FromTopLevelAssetToDomain(assetId, "Revit", ["SheetSet"]));
        this.Add(conversion);
    }

    /// <summary>
    /// Adds a pending Views and Sheets conversion for the given elements.
    /// </summary>
    public void AddViewConversion(ElementId elementId, Guid zalsavexId, DomainChangeType changeType,
        RevitSheetConversionOptions options)
    {
        this.Add(new RevitViewConversion(elementId, changeType, options.ThrowIfNull(), zalsavexId));
    }

    /// <summary>
    /// Adds a pending Viewport conversion for the given elements.
    /// </summary>
    public void AddViewportConversion(ElementId viewportId, ElementId sheetId, DomainChangeType changeType,
        RevitSheetConversionOptions options, Guid viewportZalsavexId, Guid sheetImageZalsavexId,
        Guid? referenceViewAssetId)
    {
        this.Add(new RevitSheetViewportConversion(viewportId, sheetId, changeType, options.ThrowIfNull(),
            viewportZalsavexId, sheetImageZalsavexId, referenceViewAssetId));
    }

    /// <summary>
    /// Adds a pending sheet view annotation symbol conversion for the given annotation.
    /// </summary>
    public void AddViewAnnotationSymbolConversion(ElementId annotationSymbolElementId, DomainChangeType changeType,
        RevitSheetConversionOptions options, Guid annotationSymbolZalsavexId, Guid containerZalsavexId,
        Guid? viewReferenceId, string annotationSymbolName, string externalId)
    {
        this.Add(new RevitViewAnnotationSymbolConversion(annotationSymbolElementId, changeType, options.ThrowIfNull(),
            annotationSymbolZalsavexId, containerZalsavexId, viewReferenceId, annotationSymbolName, externalId));
    }

    /// <summary>
    /// Schedules a delete for an object that existed in the previous sheet set scene state
    /// but is no longer valid in the new scene.
    /// </summary>
    public void AddDeleteConversion(SheetAsset sheet, Guid sheetSetAssetId)
    {
        // The delete is filed under the sheet set asset with the view ID as external reference;
        // the sheet's image asset ID is the object removed.
        this.DeleteObjectByZalsavexId(sheet.ImageAssetId, sheetSetAssetId,
            sheet.ViewId.ToString(), "View/Sheet", false, false);
    }

    /// <summary>
    /// Schedules a delete for a sheet that was converted from Revit sheet.
    /// </summary>
    public void AddZalsavex2SheetDeleteConversion(RevitSheetDifference sheetChange, DomainDocumentAssetReference owningModel)
    {
        sheetChange.ThrowIfNull();
        owningModel.ThrowIfNull();

        // The sheet's object is removed from the owning model, passing the published sheet along
        // so the delete can reference its stored state.
        this.DeleteObjectByZalsavexId(sheetChange.SheetId, owningModel.Target.ObjectId, sheetChange.ElementId.ToString(),
            "Sheet", false, false, owningModel, sheetChange.Published);
    }

    /// <summary>
    /// Schedules a delete for a title block on a converted sheet.
    /// </summary>
    public void AddZalsavex2SheetTitleDeleteConversion(RevitSheetDifference sheetChange, DomainDocumentAssetReference owningModel)
    {
        sheetChange.ThrowIfNull();
        owningModel.ThrowIfNull();
        // Title block deletes need the published sheet for its title block ID, so calling this for
        // a Create difference throws.
        var publishedSheet = sheetChange.Published.ThrowIfNull();

        this.DeleteObjectByZalsavexId(publishedSheet.TitleBlockId, owningModel.Target.ObjectId, sheetChange.ElementId.ToString(), "TitleBlock",
            false, false, owningModel, null);
    }

    /// <summary>
    /// The fingerprint is computed on each call, so every wrapper conversion records the state at
    /// the time it was added.
    /// </summary>
    private static DomainExternalProperties GetAssetExternalProperties(Guid docId)
    {
        return new DomainExternalProperties()
        {
            CommonTopLevelAsset = new DomainCommonTopLevelAsset
            {
                DocumentId = docId.ToString(),
                Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
            }
        };
    }
}
