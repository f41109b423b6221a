using System.Text.Json;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A 3D model asset: a published document (IsModel), a linked document, a family or block
/// definition, or a sheet set. Its kind is read from the "ZalsavexCategory" property or from the
/// source tags.
/// </summary>
public class DomainThreeDModelDynamicAsset : DomainAsset
{
    private const string ZalsavexCategory = "ZalsavexCategory";
    private const string ZalsavexCategoryTopDocument = "TopDocument";
    private const string ZalsavexCategorySheetSet = "SheetSet";
    private const string ZalsavexCategoryLinkedDocument = "LinkedDocument";
    private const string DocumentSourceTag = "Document";
    private const string SheetSetSourceTag = "SheetSet";
    private const string SubDocumentSourceTag = "SubDocument";

    /// <summary>
    /// True for the asset that stands for a whole model; every other object of the model hangs
    /// under it.
    /// </summary>
    public bool IsModel { get; set; }

    /// <summary>
    /// The model version this asset was last published or read at; 0 when unknown.
    /// </summary>
    public int ChangesetVersion { get; set; }

    public DomainModelUnitSettings? ModelUnitSettings { get; set; }

    public double? AngleToTrueNorth { get; set; }

    public Guid? ThumbnailRepresentationId { get; set; }

    public bool IsGeometryAsset() =>
        HasCategory(ZalsavexCategoryTopDocument) || HasSourceTag(DocumentSourceTag);

    public bool IsSheetSetAsset() =>
        HasCategory(ZalsavexCategorySheetSet) || HasSourceTag(SheetSetSourceTag);

    /// <summary>
    /// A sheet set published by an older plug-in: it is marked only by the "ZalsavexCategory"
    /// property, which current publishing no longer writes, and carries no "SheetSet" source tag.
    /// </summary>
    public bool IsLegacySheetSetAsset() =>
        HasCategory(ZalsavexCategorySheetSet) && !HasSourceTag(SheetSetSourceTag);

    public bool IsLinkedDocumentAsset() =>
        HasCategory(ZalsavexCategoryLinkedDocument) || HasSourceTag(SubDocumentSourceTag);

    /// <summary>
    /// A top-level asset carries the document id and fingerprint of the file it was published from.
    /// </summary>
    public bool IsTopLevelAsset() => ExternalProperties?.CommonTopLevelAsset != null;

    /// <summary>
    /// False when there is no top-level data or its DocumentId is not a valid Guid.
    /// </summary>
    public bool HasDocumentId(Guid documentId) =>
        Guid.TryParse(ExternalProperties?.CommonTopLevelAsset?.DocumentId, out var assetDocumentId) &&
        assetDocumentId == documentId;

    /// <summary>
    /// Guid.Empty when the asset has no top-level data; a stored id that is not a Guid throws,
    /// unlike HasDocumentId, which returns false.
    /// </summary>
    public Guid GetDocumentId() =>
        ExternalProperties?.CommonTopLevelAsset is { } topLevel
            ? Guid.Parse(topLevel.DocumentId!)
            : Guid.Empty;

    /// <summary>
    /// The fingerprint is stored as JSON text on the top-level data; null when there is none.
    /// </summary>
    public Fingerprint? GetFingerprint()
    {
        var fingerprint = ExternalProperties?.CommonTopLevelAsset?.Fingerprint;
        if (string.IsNullOrEmpty(fingerprint))
        {
            return null;
        }

        return JsonSerializer.Deserialize<Fingerprint>(fingerprint, FingerprintJsonOptions);
    }

    private static readonly JsonSerializerOptions FingerprintJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private bool HasCategory(string category) =>
        Properties != null &&
        Properties.TryGetValue(ZalsavexCategory, out var value) &&
        value == category;

    private bool HasSourceTag(string sourceTag) =>
        SourceProperties?.SourceTags?.Any(tag => string.Equals(tag, sourceTag, StringComparison.OrdinalIgnoreCase)) == true;
}
