/*
 * Plain data types that link an asset, an instance and a board. ObjectAssetRelation adds an object
 * id, and ObjectsWithRelations pairs a read-only object list with such relations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Almetia.Core.Model.Assets
{
    public class AssetRelation
    {
        public Guid AssetId { get; set; }
        public Guid InstanceId { get; set; }
        public Guid BoardId { get; set; }
    }

    public sealed class ObjectAssetRelation : AssetRelation
    {
        public Guid ObjectId { get; set; }
    }

    public sealed class ObjectsWithRelations
    {
        public IReadOnlyList<IAlmetiaObject> Objects { get; set; }
        public IReadOnlyList<ObjectAssetRelation> Relations { get; set; }
    }
}
