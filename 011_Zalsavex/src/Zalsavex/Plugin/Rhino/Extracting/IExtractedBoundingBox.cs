/*
 * Exposes a settable Rhino bounding box on an extracted object.
 */
namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedBoundingBox
    {
        global::Rhino.Geometry.BoundingBox BoundingBox { get; set; }
    }
}
