/*
 * Record for an extracted picture asset holding its path, texture and bounding box.
 */
using System;
using Zalsavex.Plugin.Rhino.Extracting;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

public record ExtractedPicture(
    Guid Id,
    uint Hash,
    string Name,
    string Path,
    Texture Texture,
    BoundingBox BoundingBox) : IExtractedAsset, IExtractedNamedObject, IExtractedBoundingBox
{
    /// <summary>
    /// Redeclared with a setter so the box can change after construction.
    /// </summary>
    public BoundingBox BoundingBox { get; set; } = BoundingBox;
}
