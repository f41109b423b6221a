namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Revit family and type names of an element.
/// </summary>
public class DomainRevitFamilyTypeData
{
    public string? Family { get; set; }

    public string? Type { get; set; }
}
