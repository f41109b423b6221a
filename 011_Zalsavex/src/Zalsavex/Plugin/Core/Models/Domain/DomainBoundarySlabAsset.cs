namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A slab type: the default thickness its instances take and the extrusion direction.
/// </summary>
public class DomainBoundarySlabAsset : DomainObject
{
    public double DefaultThicknessMeters { get; set; }

    public bool FlipExtrudeDirection { get; set; }
}
