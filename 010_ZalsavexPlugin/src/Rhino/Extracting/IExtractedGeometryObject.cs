/*
 * Extracted item holding init-only Rhino geometry alongside its bounding box.
 */
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedGeometryObject : IExtractedBoundingBox
{
    GeometryBase Geometry { get; init; }
}
