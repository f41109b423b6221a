namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A wall type: the default width its instances take.
/// </summary>
public class DomainParametricWallAsset : DomainObject
{
    public double DefaultWidthMeters { get; set; }
}
