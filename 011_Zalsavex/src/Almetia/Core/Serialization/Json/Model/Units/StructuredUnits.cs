/*
 * Describes unit settings: a unit system name, plus its own unit, notation and precision for
 * length, area and angle.
 */
namespace Almetia.Core.Serialization.Json.Model.Units;

public sealed class UnitSetting
{
    public string? Unit { get; set; }

    public string? Notation { get; set; }

    /// <summary>
    /// Not nullable, so it reads 0 when never set.
    /// </summary>
    public int Precision { get; set; }
}

public sealed class UnitSettings
{
    public string? UnitSystem { get; set; }

    public UnitSetting? Length { get; set; }

    public UnitSetting? Area { get; set; }

    public UnitSetting? Angle { get; set; }
}
