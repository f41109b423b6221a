/*
 * Specializes the asset conversion for a picture frame by adding the image path. The trailing true
 * passed to the base makes it always a design-app object.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoPictureFrameConversion : RhinoAssetConversion
    {
        public string ImagePath { get; }

        public RhinoPictureFrameConversion(string imagePath, string name, Guid assetId, Guid objectId, uint hash, string internalTypeName, DomainChangeType changeType)
            : base(name, assetId, objectId, hash, internalTypeName, changeType, true)
        {
            this.ImagePath = imagePath;
        }
    }
}
