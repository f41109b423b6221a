/*
 * Holds a pending conversion of a document-level asset: the Revit document, a view, the asset and
 * document Guids, and the conversion options. The asset name serves both as Name and as the base's
 * internal id. The caller chooses the type name and whether the asset counts as a design-app
 * object.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

internal class RevitDocumentAssetConversion : PendingConversionBase
{
    public string Name { get; }

    public Guid AssetId { get; }

    /// <summary>
    /// Settable after construction, unlike every other property here.
    /// </summary>
    public Document Document { get; set; }

    public View View { get; }

    public override bool IsDesignAppObject { get; }
    public Guid DocumentId { get; }

    public Revit3DConversionOptions ConversionOptions { get; }

    public RevitDocumentAssetConversion(
        Document document,
        string assetName,
        View view,
        Guid assetId,
        Guid documentId,
        Revit3DConversionOptions conversionOptions,
        string internalTypeName,
        DomainChangeType changeType,
        bool isDesignAppObject)
        : base(
            assetName,
            internalTypeName,
              changeType)
    {
        // Only the document is checked; the view and the options are stored even if null.
        document.ThrowIfNull();

        Document = document;
        View = view;
        AssetId = assetId;
        Name = assetName;
        IsDesignAppObject = isDesignAppObject;
        DocumentId = documentId;
        ConversionOptions = conversionOptions;
    }
}
