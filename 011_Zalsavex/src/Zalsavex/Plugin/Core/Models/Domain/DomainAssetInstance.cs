namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A placement of an asset (a family or block definition, a linked model, a sheet on a sheet set).
/// A cross-model instance refers to another model, at model version Version.
/// </summary>
public class DomainAssetInstance : DomainObject
{
    public Guid ReferenceAssetId { get; set; }

    public bool IsCrossModel { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// Position among the instances of its container, such as the sheet order in a sheet set.
    /// </summary>
    public double Order { get; set; }

    public double? PlacementWidth { get; set; }

    public double? PlacementHeight { get; set; }
}
