/*
 * Lists arrowhead styles; None is 0, so an unset field reads as no arrow.
 */
namespace Almetia.Core.Model
{
    public enum ArrowType
    {
        None,
        Opened,
        Filled,
        Dotted
    }
}
