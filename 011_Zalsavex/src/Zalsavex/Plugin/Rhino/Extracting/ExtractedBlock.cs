using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

/// <summary>
/// Extracted block.
/// </summary>
/// <param name="Id">The Rhino ID of the block.</param>
/// <param name="Hash">The hash for the block.</param>
/// <param name="Name">The block name.</param>
/// <param name="BoundingBox">The bounding box of the block.</param>
public record ExtractedBlock(
    Guid Id,
    uint Hash,
    string Name,
    BoundingBox BoundingBox) : IExtractedAsset, IExtractedObject, IExtractedNamedObject, IExtractedBoundingBox, IExtractedObjects
{
    /// <summary>
    /// Gets all the objects in the block.
    /// </summary>
    public List<IExtractedObject> Objects { get; init; } = [];

    /// <summary>
    /// Gets or sets the bounding box.
    /// </summary>
    public BoundingBox BoundingBox { get; set; } = BoundingBox;
}
