/*
 * Lists where an arrow sits on a line, with None as 0 and default.
 */
namespace Almetia.Core.Model
{
    public enum ArrowPosition
    {
        None,
        Start,
        End
    }
}
