namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Where an object came from: its id in the source system, the system ("Revit", "Rhino"), and tags
/// such as "Document", "SubDocument" or "SheetSet". No tags are stored as null.
/// </summary>
public class DomainSourceProperties
{
    public string? SourceId { get; set; }

    public string? SourceSystem { get; set; }

    public string[]? SourceTags { get; set; }
}
