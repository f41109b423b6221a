/*
 * Revit data for a view sheet instance, holding only its row index.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainRevitViewSheetInstanceMetadata
{
    public int RowIndex { get; set; }
}
