/*
 * Holds the sheet assets of one sheet set, starting with an empty collection.
 */
namespace Zalsavex.Plugin.Revit.Models.Sheets;

internal class SheetSetData
{
    public SheetAssets Sheets { get; set; } = new SheetAssets();
}
