/*
 * One extracted object: geometry, hash, optional name and appearance, bounding box, and a parent
 * id defaulting to Guid.Empty.
 */
#nullable enable

using System;
using System.Diagnostics;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    [DebuggerStepThrough]
    public record ExtractedObject(
        Guid Id,
        uint Hash,
        GeometryBase Geometry,
        string? Name,
        ExtractedAppearance? Appearance,
        BoundingBox BoundingBox,
        Guid ParentId = default
    ) : IExtractedObject, IExtractedGeometryObject, IExtractedBoundingBox, IExtractedNamedObject, IExtractedHasParent
    {
        /// <summary>
        /// Redeclared with a setter so the box stays replaceable after construction.
        /// </summary>
        public BoundingBox BoundingBox { get; set; } = BoundingBox;
    }
}
