namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// The Revit element an object came from and the element version it was converted at;
/// Guid.Empty as Version forces the element to be converted again.
/// </summary>
public class DomainRevitObjectBaseData
{
    public long ElementId { get; set; }

    public Guid Version { get; set; }
}
