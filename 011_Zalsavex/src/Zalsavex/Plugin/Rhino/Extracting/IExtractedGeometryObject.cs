/*
 * Adds Rhino geometry, which is init-only and so fixed after construction, to the bounding box
 * contract.
 */
namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedGeometryObject : IExtractedBoundingBox
    {
        global::Rhino.Geometry.GeometryBase Geometry { get; init; }
    }
}
