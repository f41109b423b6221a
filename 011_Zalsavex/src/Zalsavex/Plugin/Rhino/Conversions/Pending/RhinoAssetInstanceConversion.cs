/*
 * Carries one placed instance of an asset: the asset it refers to, its parent object, its
 * transform and a separate Zalsavex id next to the Rhino object id kept by the base. Of this
 * class's own members, only the definition bounding box can be set after construction, and the
 * picture-frame instance extends this type.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoAssetInstanceConversion : RhinoConversionBase
    {
        public Guid ZalsavexId { get; }

        public string Name { get; }

        public Guid ParentObjectId { get; }

        public Guid ReferenceAssetId { get; }

        public DomainTransform Transform { get; }

        public override bool IsDesignAppObject { get; }

        public BoundingBox DefinitionBoundingBox { get; set; } = BoundingBox.Empty;

        public RhinoAssetInstanceConversion(string name, Guid parentObjectId, Guid referenceAssetId, DomainTransform transform,
            Guid rhinoObjectId, Guid zalsavexObjectId, uint hash, string internalTypeName, DomainChangeType changeType, bool isDesignAppObject)
        : base(rhinoObjectId, hash, internalTypeName, changeType)
        {
            this.ZalsavexId = zalsavexObjectId;
            this.Name = name;
            this.ParentObjectId = parentObjectId;
            this.ReferenceAssetId = referenceAssetId;
            this.Transform = transform;
            this.IsDesignAppObject = isDesignAppObject;
        }
    }
}
