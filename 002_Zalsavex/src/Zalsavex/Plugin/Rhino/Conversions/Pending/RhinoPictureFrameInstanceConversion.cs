using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Almetia.Core.Model.Math;
using Rhino.Geometry;
using System;
using Transform = Almetia.Core.Model.Math.Transform;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    /// <summary>
    /// Picture frame instance pending conversion
    /// </summary>
    public class RhinoPictureFrameInstanceConversion : RhinoExternalAssetInstanceConversion
    {
        /// <summary>
        /// Image path
        /// </summary>
        public string ImagePath { get; }

        /// <summary>
        /// Geometry to be converted
        /// </summary>
        public GeometryBase Geometry { get; }

        /// <summary>
        /// Constructs a new instance of a Rhino definition instance to Almetia Asset conversion
        /// </summary>
        /// <param name="imagePath">Image path</param>
        /// <param name="geometry">Geometry</param>
        /// <param name="name">Asset instance name</param>
        /// <param name="externalId">Id in the source application</param>
        /// <param name="externalIdType">Type of id</param>
        /// <param name="parentObjectId">ID of the parent object containing this asset</param>
        /// <param name="referenceAssetId">ID of the asset being instantiated</param>
        /// <param name="transform">Transformation to apply to the instantiated asset</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="isDesignAppObject">Whether this is a design app object</param>
        /// <param name="changeType">Change type</param>
        public RhinoPictureFrameInstanceConversion(string imagePath, GeometryBase geometry, string name, string externalId, ExternalIdType externalIdType, Guid parentObjectId, Guid referenceAssetId, Transform transform, Guid objectId, uint hash, string internalTypeName, ChangeType changeType, bool isDesignAppObject)
            : base(name, externalId, externalIdType, parentObjectId, referenceAssetId, transform, objectId, hash, internalTypeName, changeType, isDesignAppObject)
        {
            // Path and geometry are stored unvalidated, next to the instance data set by the base
            // constructor.
            ImagePath = imagePath;
            Geometry = geometry;
        }

    }
}
