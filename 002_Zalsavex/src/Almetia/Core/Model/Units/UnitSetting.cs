/*
 * One unit with its notation and a precision count.
 */
namespace Almetia.Core.Model.Units;

public sealed class UnitSetting
{
    public string Unit { get; set; } = null!;
    public string Notation { get; set; } = null!;
    public int Precision { get; set; }
}
