/*
 * Asset validation failure that records an old and a new document id; unlike the rest of the
 * exception, both ids stay settable.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class DocumentIdValidationException : AssetValidationException
    {
        public Guid OldId { get; set; }
        public Guid NewId { get; set; }
        public DocumentIdValidationException(DomainThreeDModelDynamicAsset asset, Guid oldId, Guid newId) : base(asset)
        {
            OldId = oldId;
            NewId = newId;
        }
    }
}
