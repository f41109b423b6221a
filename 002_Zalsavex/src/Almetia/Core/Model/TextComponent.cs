/*
 * A text style made of a color, an alignment, a size and an ordering index.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class TextComponent : IStyleComponent
{
    public StyleColor Color { get; set; } = null!;
    public TextAlignment Alignment { get; set; }
    public double Size { get; set; }
    public double OrderIdx { get; set; }
}
