/*
 * Specializes the asset conversion for a Rhino block by adding the block id and a document asset
 * id. It always reports itself as a design-app object because it passes true to the base.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoBlockConversion : RhinoAssetConversion
    {
        public Guid BlockId { get; }

        public Guid DocumentAssetId { get; }

        public RhinoBlockConversion(Guid blockId, string name, Guid assetId, Guid objectId, uint hash, string internalTypeName, DomainChangeType changeType, Guid documentAssetId)
        : base(name, assetId, objectId, hash, internalTypeName, changeType, isDesignAppObject: true)
        {
            this.BlockId = blockId;
            this.DocumentAssetId = documentAssetId;
        }
    }
}
