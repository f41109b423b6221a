/*
 * A fill style made of a color and an ordering index.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class FillComponent : IStyleComponent
{
    public StyleColor Color { get; set; } = null!;
    public double OrderIdx { get; set; }
}
