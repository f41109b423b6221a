/*
 * Builds the settings a stream task needs: the asset name, the document and asset ids, and whether
 * a new asset or document id must be created. The geometry and sheet set factories follow the same
 * rules: an empty asset id means the asset must be created, and a null or empty document id gets a
 * fresh Guid with its create flag set. The delta factory reuses the existing geometry asset and
 * document id and leaves both create flags false. Asset names are checked with
 * ThrowIfNullOrWhiteSpace and trimmed.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class StreamTaskCreationInfo
{
    public string DocumentAssetName { get; set; } = UIStrings.Untitled;
    public bool ShouldCreateAsset { get; set; } = false;
    public bool ShouldCreateDocumentId { get; set; } = false;
    public Guid DocumentAssetId { get; set; } = Guid.Empty;
    public Guid DocumentId { get; set; } = Guid.Empty;
    public bool IsOverwrite { get; set; } = false;

    public static StreamTaskCreationInfo CreateForGeometryDelta(DocumentState state, bool isZalsavex2)
    {
        return new StreamTaskCreationInfo()
        {
            DocumentAssetName = state.GeometryAsset.Name,
            DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(state.GeometryAsset.Id, isZalsavex2),
            DocumentId = (Guid)state.DocumentId!
        };
    }

    public static StreamTaskCreationInfo CreateForGeometry(
        Guid? documentId,
        Guid assetId,
        string assetName,
        bool isZalsavex2)
    {
        // The create flag is decided from the raw assetId, before it is passed to ForModelAsset.
        var shouldCreateAsset = assetId == Guid.Empty;
        var shouldCreateDocumentId = !documentId.HasValue || documentId.Value == Guid.Empty;

        return new StreamTaskCreationInfo
        {
            ShouldCreateAsset = shouldCreateAsset,
            ShouldCreateDocumentId = shouldCreateDocumentId,
            DocumentAssetName = GetPublishAssetName(assetName),
            DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(assetId, isZalsavex2),
            DocumentId = shouldCreateDocumentId ? Guid.NewGuid() : documentId!.Value
        };
    }

    public static StreamTaskCreationInfo CreateForSheetSet(
        Guid? documentId,
        Guid sheetSetAssetId,
        string sheetSetAssetName,
        bool isZalsavex2)
    {
        var shouldCreateAsset = sheetSetAssetId == Guid.Empty;
        var shouldCreateDocumentId = !documentId.HasValue || documentId.Value == Guid.Empty;

        return new StreamTaskCreationInfo
        {
            ShouldCreateAsset = shouldCreateAsset,
            ShouldCreateDocumentId = shouldCreateDocumentId,
            DocumentAssetName = GetPublishAssetName(sheetSetAssetName),
            DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(sheetSetAssetId, isZalsavex2),
            DocumentId = shouldCreateDocumentId ? Guid.NewGuid() : documentId!.Value
        };
    }

    private static string GetPublishAssetName(string name)
    {
        // For example, "  Sheets A " becomes "Sheets A".
        return name.ThrowIfNullOrWhiteSpace(nameof(name)).Trim();
    }
}
