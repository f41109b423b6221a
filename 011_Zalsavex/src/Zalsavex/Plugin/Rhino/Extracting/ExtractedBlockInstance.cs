/*
 * Record for an extracted block instance, pairing a referenced id with its transform and
 * definition bounding box.
 */
using System;
using Zalsavex.Plugin.Rhino.Extracting;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting;

/// <summary>
/// An omitted ParentId stays Guid.Empty.
/// </summary>
public record ExtractedBlockInstance(
    Guid Id,
    uint Hash,
    Guid ReferenceId,
    string Name,
    Transform Transform,
    BoundingBox DefinitionBoundingBox,
    Guid ParentId = default) : IExtractedReferenceObject, IExtractedHasParent;
