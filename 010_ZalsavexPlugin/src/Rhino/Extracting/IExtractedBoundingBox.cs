/*
 * Extracted item exposing a Rhino bounding box that can be read and replaced.
 */
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedBoundingBox
{
    BoundingBox BoundingBox { get; set; }
}
