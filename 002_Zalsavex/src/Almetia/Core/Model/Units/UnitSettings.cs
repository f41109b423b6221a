/*
 * A unit system name with length settings and optional area and angle settings.
 */
namespace Almetia.Core.Model.Units;

public sealed class UnitSettings
{
    public string UnitSystem { get; set; } = null!;
    public UnitSetting Length { get; set; } = null!;
    public UnitSetting? Area { get; set; } = null!;
    public UnitSetting? Angle { get; set; } = null!;
}
