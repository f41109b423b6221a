namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A building level at ElevationMeters; the optional extent is the level's footprint box, given by
/// its size and centre.
/// </summary>
public class DomainLevel : DomainObject
{
    public double ElevationMeters { get; set; }

    public double? ExtentWidthMeters { get; set; }

    public double? ExtentDepthMeters { get; set; }

    public double? ExtentCenterXMeters { get; set; }

    public double? ExtentCenterYMeters { get; set; }
}
