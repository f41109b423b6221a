using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Zalsavex.Plugin.Core;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    /// <summary>
    /// Pending conversion of a Rhino definition to an Almetia 3D Asset
    /// </summary>
    public class RhinoAssetConversion : RhinoConversionBase
    {
        /// <summary>
        /// Asset name
        /// </summary>
        public new string Name { get ; }

        /// <summary>
        /// The Asset id - Must be unique
        /// </summary>
        public Guid AssetId { get; }

        /// <summary>
        /// Gets or sets the preview image.
        /// </summary>
        public Bitmap Thumbnail { get; set; }

        /// <summary>
        /// Source properties of this object
        /// </summary>
        public SourceProperties SourceProperties { get; set; }

        /// <summary>
        /// Gets or sets the bounding box property
        /// </summary>
        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        /// <summary>
        /// External properties of this object
        /// </summary>
        public new ExternalProperties ExternalProperties { get; set; }

        /// <summary>
        /// Constructs a conversion of a Rhino definition to Almetia Asset
        /// </summary>
        /// <param name="name">Asset name</param>
        /// <param name="assetId">Id</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="changeType">Change type</param>
        public RhinoAssetConversion(string name, Guid assetId, Guid objectId, uint hash, string internalTypeName, ChangeType changeType, bool isDesignAppObject) : base(objectId, hash, internalTypeName, changeType)
        {
            // Throws on a null name; an empty name is still accepted.
            ValidationExtensions.ThrowIfNull(name, nameof(name));
            Name = name;
            // This is always a sub-object and should never be passed to the Almetia SDK 
            // (the asset instance will be passed instead) in case it is we mark it as one
            CannotContinue = true;
            // Set in the constructor because the override is get-only and can be assigned only
            // here.
            IsDesignAppObject = isDesignAppObject;
            AssetId = assetId;
        }

        public override bool IsDesignAppObject { get; }
    }

    /// <summary>
    /// Pending conversion of a Rhino block definition to an almetia Asset
    /// </summary>
    public class RhinoBlockConversion : RhinoAssetConversion
    {
        /// <summary>
        /// Block definition ID
        /// </summary>
        public Guid BlockId { get;  }

        /// <summary>
        /// Constructs a new instance of a Rhino definition Almetia Asset conversion
        /// </summary>
        /// <param name="blockId">Block definition ID</param>
        /// <param name="name">Asset name</param>
        /// <param name="assetId">Id</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="changeType">Change type</param>
        public RhinoBlockConversion(Guid blockId, String name, Guid assetId, Guid objectId, uint hash, string internalTypeName, ChangeType changeType)
            : base(name, assetId, objectId, hash, internalTypeName, changeType, true)
        {
            // Block conversions always pass true for isDesignAppObject to the base constructor.
            BlockId = blockId;
        }
    }

    /// <summary>
    /// Pending conversion of a picture frame to an almetia Asset
    /// </summary>
    public class RhinoPictureFrameConversion : RhinoAssetConversion
    {

        /// <summary>
        /// Image path
        /// </summary>
        public string ImagePath { get; }

        /// <summary>
        /// Constructs a new instance of a Rhino definition Almetia Asset conversion
        /// </summary>
        /// <param name="imagePath">Image path</param>
        /// <param name="name">Asset name</param>
        /// <param name="assetId">Id</param>
        /// <param name="objectId">ObjectId</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal type name</param>
        /// <param name="changeType">Change type</param>
        public RhinoPictureFrameConversion(string imagePath, String name, Guid assetId, Guid objectId, uint hash, string internalTypeName, ChangeType changeType)
            : base(name, assetId, objectId, hash, internalTypeName, changeType, true)
        {
            // The path is stored as given; it is not checked for null or existence here.
            this.ImagePath = imagePath;
        }
    }
}
