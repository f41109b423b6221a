/*
 * Groups flat asset relation rows by AssetId into one AssetRelations per asset, appending each
 * row's InstanceId and BoardId in input order. The two lists stay parallel and keep duplicates.
 * For example, rows (A,i1,b1) and (A,i2,b1) give one entry A with InstanceIds [i1,i2] and BoardIds
 * [b1,b1].
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;

using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public static class AssetRelationConverter
{
    public static IEnumerable<Model.Assets.AssetRelations> Convert(IEnumerable<Core.Model.Assets.AssetRelation> assetRels)
    {
        var assetDictionary = new Dictionary<Guid, Model.Assets.AssetRelations>();
        foreach (var assetRel in assetRels)
        {
            // The first row for an asset creates its entry with empty lists, and later rows reuse
            // it.
            if (!assetDictionary.TryGetValue(assetRel.AssetId, out var rel))
            {
                rel = new Model.Assets.AssetRelations
                {
                    AssetId = assetRel.AssetId,
                    InstanceIds = [],
                    BoardIds = []
                };
                assetDictionary.Add(assetRel.AssetId, rel);
            }
            
            rel.InstanceIds.Add(assetRel.InstanceId);
            rel.BoardIds.Add(assetRel.BoardId);
        }
        
        return assetDictionary.Values;
    }
}
