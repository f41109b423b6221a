/*
 * Record for an extracted picture instance: geometry tied by reference id to an image path, plus
 * an optional parent id.
 */
using System;
using Zalsavex.Plugin.Rhino.Extracting;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

public record ExtractedPictureInstance(
    Guid Id,
    uint Hash,
    GeometryBase Geometry,
    Guid ReferenceId,
    string Name,
    string ImagePath,
    BoundingBox BoundingBox,
    Guid ParentId = default) : IExtractedGeometryObject, IExtractedBoundingBox, IExtractedReferenceObject, IExtractedHasParent
{
    /// <summary>
    /// Settable, unlike the other positional properties, which are init-only.
    /// </summary>
    public BoundingBox BoundingBox { get; set; } = BoundingBox;
}
