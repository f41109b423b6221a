namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// A curve in the 2D coordinates of a sketch plane.
    /// </summary>
    public interface IGeometry2
    {
    }
}
