/*
 * Groups flat asset relations by AssetId, producing one AssetRelations entry per asset that
 * collects every instance id and board id seen for it.
 */
using Almetia.Core.Model.Assets;
using System;
using System.Collections.Generic;
using CoreModel = Almetia.Core.Model.Assets;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class AssetRelationConverter
    {
        public static IEnumerable<Serialization.Json.Model.Assets.AssetRelations> Convert(
            IEnumerable<CoreModel.AssetRelation> assetRels)
        {
            var map = new Dictionary<Guid, Serialization.Json.Model.Assets.AssetRelations>();
            foreach (var assetRel in assetRels)
            {
                // The first relation for an asset creates its entry with empty lists, and later
                // relations reuse that entry.
                if (!map.TryGetValue(assetRel.AssetId, out var rel))
                {
                    rel = new Serialization.Json.Model.Assets.AssetRelations()
                    {
                        AssetId = assetRel.AssetId,
                        InstanceIds = new List<Guid>(),
                        BoardIds = new List<Guid>()
                    };
                    map.Add(assetRel.AssetId, rel);
                }

                // Both lists grow together, so index i in InstanceIds and BoardIds comes from the
                // same input relation, and duplicates are kept; for example, (A,I1,B1) and
                // (A,I2,B1) give InstanceIds [I1,I2] and BoardIds [B1,B1].
                rel.InstanceIds.Add(assetRel.InstanceId);
                rel.BoardIds.Add(assetRel.BoardId);
            }

            return map.Values;
        }
    }
}
