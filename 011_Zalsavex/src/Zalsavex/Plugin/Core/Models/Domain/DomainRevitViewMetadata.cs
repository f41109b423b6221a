namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Detail level of a Revit view and the per-category overrides, keyed by category id. Detail levels
/// are 0 coarse, 1 medium, 2 fine, 3 default.
/// </summary>
public class DomainRevitViewMetadata
{
    public int? DetailLevel { get; set; }

    public Dictionary<long, DomainRevitViewCategoryData>? Categories { get; set; }
}
