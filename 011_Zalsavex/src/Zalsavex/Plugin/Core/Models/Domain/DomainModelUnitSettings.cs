namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// The display units of a model: its unit system and, for length, area and angle, the unit,
/// notation and precision.
/// </summary>
public class DomainModelUnitSettings
{
    public DomainModelUnitSystem UnitSystem { get; set; }

    public DomainModelLengthUnitGroup? Length { get; set; }

    public DomainModelAreaUnitGroup? Area { get; set; }

    public DomainModelAngleUnitGroup? Angle { get; set; }
}
