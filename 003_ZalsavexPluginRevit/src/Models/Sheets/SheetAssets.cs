/*
 * Keeps sheet assets in an ordered list for enumeration and in a dictionary keyed by image asset
 * id for fast lookup. Most mutators touch both. UpdateContent, however, adds new sheets only to
 * the lookup, and ReplaceOrdered changes only the list, so RebuildAssetIdLookup is how the lookup
 * is made to match the list again. Lookups by view id scan the list and return the first match.
 */
using System.Windows;

namespace Zalsavex.Plugin.Revit.Models.Sheets;

/// <summary>
/// The Revit dependant version of the presentation assets which represent the actual revit object behind the sheet content.
/// </summary>
/// <remarks>
/// This class only stores the sheet, it doesn't create or delete items on the Revit Document.
/// </remarks>
internal class SheetAssets : IEnumerable<SheetAsset>
{
    private readonly List<SheetAsset> sheets;
    private readonly Dictionary<Guid, SheetAsset> assetIdToSheet;
    private readonly ILogger logger;

    public SheetAssets()
    {
        this.logger = PluginFacade.GetLogger<SheetAssets>();

        this.sheets = new List<SheetAsset>();
        this.assetIdToSheet = new Dictionary<Guid, SheetAsset>();
    }

    public SheetAssets(SheetAssets source)
    {
        source.ThrowIfNull();

        this.logger = PluginFacade.GetLogger<SheetAssets>();

        // Each sheet is cloned, so setting properties on the copied sheets leaves the source
        // sheets unchanged.
        sheets = source.sheets.Select(s => (SheetAsset)s.Clone()).ToList();
        assetIdToSheet = [];
        RebuildAssetIdLookup();
    }

    public void Clear()
    {
        sheets.Clear();
        assetIdToSheet.Clear();
    }

    public void Add(SheetAsset sheet)
    {
        sheet.ThrowIfNull();

        sheets.Add(sheet);
        // A second sheet with the same asset id replaces the lookup entry, but both sheets stay in
        // the list.
        assetIdToSheet[sheet.ImageAssetId] = sheet;
    }

    public SheetAsset Find(ElementId viewId)
    {
        viewId.ThrowIfNull();

        try
        {
            // First throws when no sheet has this view; the error is logged and rethrown.
            return sheets.First(s => s.ViewId == viewId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to find the associated sheet.");
            throw;
        }
    }

    public SheetAsset Find(Guid id)
    {
        if (TryGet(id, out var sheet))
        {
            return sheet;
        }

        var exception = new InvalidOperationException("Failed to find the associated sheet.");
        logger.LogError(exception, "Failed to find the associated sheet.");
        throw exception;
    }

    public bool TryGet(Guid assetId, [MaybeNullWhen(false)] out SheetAsset sheet)
    {
        return assetIdToSheet.TryGetValue(assetId, out sheet);
    }

    public bool TryGet(ElementId viewId, [MaybeNullWhen(false)] out SheetAsset sheet)
    {
        var foundSheet = sheets.FirstOrDefault(s => s.ViewId == viewId);

        if (foundSheet != null)
        {
            sheet = foundSheet;
            return true;
        }

        sheet = null;
        return false;
    }

    public SheetAsset UpdateContent(DomainStaticAsset asset, Size sizeOnBoard, View view)
    {
        asset.ThrowIfNull();
        view.ThrowIfNull();

        if (TryGet(asset.ObjectId, out var sheet))
        {
            sheet.SetViewOrientationData(view);
            // Size is replaced only when either dimension differs by IsEqualTo's comparison.
            if (!sheet.Size.Width.IsEqualTo(sizeOnBoard.Width) || !sheet.Size.Height.IsEqualTo(sizeOnBoard.Height))
            {
                sheet.Size = sizeOnBoard;
            }

            return sheet;
        }
        else
        {
            // The new sheet is not added to the ordered list, so enumeration skips it until it is
            // placed there, for example through ReplaceOrdered.
            var newSheet = new SheetAsset(asset.ObjectId, sizeOnBoard, view);
            assetIdToSheet[asset.ObjectId] = newSheet;
            return newSheet;
        }
    }

    public void ReplaceOrdered(IReadOnlyList<SheetAsset> orderedSheets)
    {
        orderedSheets.ThrowIfNull();

        // The lookup is left as it was, so entries for sheets dropped from the list stay until
        // RebuildAssetIdLookup or Delete removes them.
        sheets.Clear();
        sheets.AddRange(orderedSheets);
    }

    public void Delete(SheetAsset sheet)
    {
        sheet.ThrowIfNull();

        var index = sheets.IndexOf(sheet);
        // A sheet missing from the list, such as one added only by UpdateContent, is still removed
        // from the lookup.
        if (index < 0)
        {
            assetIdToSheet.Remove(sheet.ImageAssetId);
            return;
        }

        sheets.RemoveAt(index);
        assetIdToSheet.Remove(sheet.ImageAssetId);
    }

    public void RebuildAssetIdLookup()
    {
        assetIdToSheet.Clear();
        foreach (var sheet in sheets)
        {
            assetIdToSheet[sheet.ImageAssetId] = sheet;
        }
    }

    public IEnumerator<SheetAsset> GetEnumerator()
    {
        return this.sheets.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.sheets.GetEnumerator();
    }
}
