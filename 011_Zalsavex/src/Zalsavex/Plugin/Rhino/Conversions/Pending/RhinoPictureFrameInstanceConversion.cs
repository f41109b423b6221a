/*
 * Extends the asset instance conversion for a placed picture frame with its image path and
 * geometry. Every other argument goes unchanged to the base, including the design-app flag, which
 * here comes from the caller rather than being fixed.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoPictureFrameInstanceConversion : RhinoAssetInstanceConversion
    {

        public string ImagePath { get; }

        public GeometryBase Geometry { get; }

        public RhinoPictureFrameInstanceConversion(string imagePath, GeometryBase geometry, string name, Guid parentObjectId,
            Guid referenceAssetId, DomainTransform transform, Guid rhinoId, Guid zalsavexId, uint hash, string internalTypeName, DomainChangeType changeType, bool isDesignAppObject)
            : base(name, parentObjectId, referenceAssetId, transform, rhinoId, zalsavexId, hash, internalTypeName, changeType, isDesignAppObject)
        {
            this.ImagePath = imagePath;
            this.Geometry = geometry;
        }
    }
}
