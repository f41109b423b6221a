/*
 * Asset validation failure that records an old and a new document Id; both have public setters, so
 * handlers can overwrite them.
 */
using System;
using Almetia.Core.Model.Assets;


namespace Zalsavex.Plugin.Core.Exceptions
{
    public class DocumentIdValidationException : AssetValidationException
    {
        public Guid OldId { get; set; }

        public Guid NewId { get; set; }

        public DocumentIdValidationException(ThreeDModelDynamicAsset asset, Guid oldId, Guid newId)
            : base(asset)
        {
            OldId = oldId;
            NewId = newId;
        }
    }
}
