/*
 * An RGB color with byte channels (0–255) and an optional double alpha.
 */
namespace Almetia.Core.Model;

public sealed class StyleColor
{
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public double? A { get; set; }
}
