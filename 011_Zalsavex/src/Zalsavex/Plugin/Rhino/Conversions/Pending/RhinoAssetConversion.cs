/*
 * Holds the pending data for converting one asset: its asset id and name, plus a thumbnail,
 * external properties, unit settings and bounding box that callers fill in after construction. The
 * block and picture-frame conversions derive from it and go through its constructor.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;
using System.Drawing;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoAssetConversion : RhinoConversionBase
    {
        public Guid AssetId { get; }

        public string Name { get; }

        public Bitmap Thumbnail { get; set; }

        public DomainExternalProperties ExternalProperties { get; set; }

        public DomainModelUnitSettings ModelUnitSettings { get; set; }

        public override bool IsDesignAppObject { get; }

        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        public RhinoAssetConversion(string name, Guid assetId, Guid objectId, uint hash, string internalTypeName, DomainChangeType changeType, bool isDesignAppObject)
            : base(objectId, hash, internalTypeName, changeType)
        {
            name.ThrowIfNull(nameof(name));
            this.AssetId = assetId;
            this.Name = name;
            // Every asset conversion, including each subclass, starts with CannotContinue set.
            this.CannotContinue = true;
            this.IsDesignAppObject = isDesignAppObject;
        }
    }
}
