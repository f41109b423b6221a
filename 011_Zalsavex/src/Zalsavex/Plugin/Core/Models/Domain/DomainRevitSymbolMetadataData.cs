namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// The Revit family symbol whose geometry an asset holds.
/// </summary>
public class DomainRevitSymbolMetadataData
{
    public long GeometrySymbolId { get; set; }
}
