using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Almetia.Core.Model.Math;
using System;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    /// <summary>
    /// Pending conversion of Rhino definition instance to an Almetia Asset Instance
    /// </summary>
    public class RhinoExternalAssetInstanceConversion : RhinoConversionBase
    {
        /// <summary>
        /// Name of the Rhino definition instance
        /// </summary>
        public new string Name { get; }

        /// <summary>
        /// User provided external id of the object
        /// </summary>
        public string ExternalId { get; }

        /// <summary>
        /// Type of External Id
        /// </summary>
        public ExternalIdType ExternalIdType { get; }

        /// <summary>
        /// ObjectId of the parent object containing the Asset Instance
        /// </summary>
        public Guid ParentObjectId { get; }

        /// <summary>
        /// Id of the Asset being instantiated
        /// </summary>
        public Guid ReferenceAssetId { get; }

        /// <summary>
        /// Transform to apply to the instantiated asset
        /// </summary>
        public Transform Transform { get; }

        /// <summary>
        /// Constructs a new instance of a Rhino definition instance to Almetia Asset conversion
        /// </summary>
        /// <param name="name">Asset instance name</param>
        /// <param name="externalId">Id in the source application</param>
        /// <param name="externalIdType">Type of id</param>
        /// <param name="parentObjectId">ID of the parent object containing this asset</param>
        /// <param name="referenceAssetId">ID of the asset being instantiated</param>
        /// <param name="transform">Transformation to apply to the instantiated asset</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="changeType">Change type</param>
        public RhinoExternalAssetInstanceConversion(string name, string externalId, ExternalIdType externalIdType, Guid parentObjectId, Guid referenceAssetId, Transform transform, Guid objectId, uint hash, string internalTypeName, ChangeType changeType, bool isDesignAppObject)
            : base(objectId, hash, internalTypeName, changeType)
        {
            // None of these values are checked, so a null name, external id or transform is stored
            // as is.
            Name = name;
            ExternalId = externalId;
            ExternalIdType = externalIdType;
            ParentObjectId = parentObjectId;
            ReferenceAssetId = referenceAssetId;
            Transform = transform;
            // Assigned here because the override is get-only and has no setter.
            IsDesignAppObject = isDesignAppObject;
        }
        public override bool IsDesignAppObject { get; }
    }
}
