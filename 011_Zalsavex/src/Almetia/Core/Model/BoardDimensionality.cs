/*
 * Numbers board dimensionality by its dimension count, 2 or 3, with Unknown as 0.
 */
namespace Almetia.Core.Model
{
    public enum BoardDimensionality
    {
        Unknown = 0,
        TwoD = 2,
        ThreeD = 3
    }
}
