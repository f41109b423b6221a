using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Zalsavex.Plugin.Core.Models.Geometry;
using Rhino.Geometry;
using System;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    /// <summary>
    /// Pending conversion of Rhino object to a Mesh
    /// </summary>
    public class RhinoObjectConversion : RhinoConversionBase
    {
        /// <summary>
        /// Name of the Rhino object
        /// </summary>
        public new string Name { get; }

        /// <summary>
        /// Rhino geometry to be converted
        /// </summary>
        public GeometryBase Geometry { get; }

        /// <summary>
        /// User provided external id of this object
        /// </summary>
        public string ExternalId { get; }

        /// <summary>
        /// Type of External Id
        /// </summary>
        public ExternalIdType ExternalIdType { get; }

        /// <summary>
        /// ObjectId of the parent object, if any, that implements this one
        /// </summary>
        public Guid ParentObjectId { get; }

        // Design App objects are objects that can be displayed or represent geometry
        public override bool IsDesignAppObject => true;

        /// <summary>
        /// Base material for this Geometry
        /// </summary>
        public Material BaseMaterial { get; }

        /// <summary>
        /// Constructs a new instance of a Rhino object conversion
        /// </summary>
        /// <param name="geometry">Rhino geometry  to be converted</param>
        /// <param name="name">Object name</param>
        /// <param name="externalId">Id in the source application</param>
        /// <param name="externalIdType">Type of id</param>
        /// <param name="parentObjectId">ID of the parent object containing this asset</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="baseMaterial">Base material</param>
        /// <param name="changeType">Change type</param>
        public RhinoObjectConversion(GeometryBase geometry, string name, string externalId, ExternalIdType externalIdType, Guid parentObjectId, Guid objectId, uint hash, String internalTypeName, Material baseMaterial, ChangeType changeType) : base(objectId, hash, internalTypeName, changeType)
        {
            // Geometry and material are stored unchecked; null values reach the converter as is.
            Geometry = geometry;
            Name = name;
            ExternalId = externalId;
            ExternalIdType = externalIdType;
            ParentObjectId = parentObjectId;
            BaseMaterial = baseMaterial;
        }
    }
}
