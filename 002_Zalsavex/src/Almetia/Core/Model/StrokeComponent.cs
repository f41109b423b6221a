/*
 * A stroke style made of a color, a line type, an integer line width and an ordering index.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class StrokeComponent : IStyleComponent
{
    public StyleColor Color { get; set; } = null!;
    public StrokeLineType LineStyle { get; set; }
    public int LineWidth { get; set; }
    public double OrderIdx { get; set; }
}
