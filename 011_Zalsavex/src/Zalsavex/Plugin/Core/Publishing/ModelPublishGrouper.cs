/*
 * Splits a batch of change results by the model that owns them, then orders the groups so
 * referenced models come before the models that place instances of them. A first pass collects
 * model assets by id. A second turns asset instances into child-parent edges between those models.
 * A third assigns each result to a group through ResolveOwningModelId and UpdateModelAsset.
 * TopologicalSortModelIds then sets the order of the returned dictionary, and groups for models
 * outside the batch are appended last. Ownerless results and cycles throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Publishing;

internal static class ModelPublishGrouper
{
    /// <summary>
    /// Example: model A holds an instance whose ReferenceAssetId is model B and whose
    /// ParentObjectId is A, so the edge (B, A) places B's group before A's.
    /// </summary>
    public static Dictionary<Guid, ModelPublishGroup> GroupByModelDeepestFirst(IEnumerable<Streaming.Results.ChangeResult> changeResults)
    {
        // The input is walked three times, so a lazy sequence is materialized once here.
        var changeResultsList = changeResults as IList<Streaming.Results.ChangeResult> ?? changeResults.ToList();
        // A later model asset with the same id overwrites an earlier one, and the id set holds the
        // same ids for the ownership lookups.
        var modelsById = new Dictionary<Guid, DomainThreeDModelDynamicAsset>();
        var knownModelIds = new HashSet<Guid>();

        foreach (var changeResult in changeResultsList)
        {
            foreach (var obj in changeResult.ConversionResult.Objects)
            {
                if (obj is DomainThreeDModelDynamicAsset model && model.IsModel && model.ObjectId != Guid.Empty)
                {
                    modelsById[model.ObjectId] = model;
                    knownModelIds.Add(model.ObjectId);
                }
            }
        }

        var childParentEdges = new HashSet<(Guid childModelId, Guid parentModelId)>();
        foreach (var changeResult in changeResultsList)
        {
            foreach (var obj in changeResult.ConversionResult.Objects)
            {
                if (obj is not DomainAssetInstance assetInstance)
                {
                    continue;
                }

                if (assetInstance.ObjectId == Guid.Empty)
                {
                    continue;
                }

                var childModelId = assetInstance.ReferenceAssetId;
                var parentModelId = assetInstance.ParentObjectId ?? Guid.Empty;

                if (childModelId == Guid.Empty || parentModelId == Guid.Empty)
                {
                    continue;
                }

                // Only edges between models in this batch count, so references to models outside
                // it add no ordering.
                if (!modelsById.ContainsKey(childModelId) || !modelsById.ContainsKey(parentModelId))
                {
                    continue;
                }

                childParentEdges.Add((childModelId, parentModelId));
            }
        }

        var groupsByModelId = new Dictionary<Guid, ModelPublishGroup>();

        foreach (var changeResult in changeResultsList)
        {
            if (changeResult.ConversionResult.Objects.Count == 0)
            {
                if (changeResult.ConversionResult is Zalsavex.Plugin.Core.Conversions.Interfaces.IPendingConversionResult)
                {
                    // Pending change results with no resolved domain objects are ignored.
                    continue;
                }

                // A non-pending result without objects cannot be tied to a model, so grouping
                // fails for the whole batch.
                throw new InvalidOperationException("Change result has no domain objects to resolve model ownership.");
            }

            // Several results can share one owning model and then land in the same group, in input
            // order.
            var modelId = ResolveOwningModelId(changeResult, knownModelIds);
            if (!groupsByModelId.TryGetValue(modelId, out var group))
            {
                group = new ModelPublishGroup();
                groupsByModelId[modelId] = group;
            }

            group.ChangeResults.Add(changeResult);
            UpdateModelAsset(group, changeResult, modelsById);
        }

        var sortedModelIds = TopologicalSortModelIds(modelsById.Keys, childParentEdges);
        var orderedGroups = new Dictionary<Guid, ModelPublishGroup>(sortedModelIds.Count);
        foreach (var modelId in sortedModelIds)
        {
            if (!groupsByModelId.TryGetValue(modelId, out var group))
            {
                continue;
            }

            // A group whose results never supplied a model asset takes it from the collected
            // models.
            if (group.ModelAsset == null && modelsById.TryGetValue(modelId, out var modelAsset))
            {
                group.ModelAsset = modelAsset;
            }

            orderedGroups[modelId] = group;
        }

        // Groups keyed by a model missing from this batch, reached through a ParentModel target,
        // are absent from the sort and go after the sorted ones.
        foreach (var kvp in groupsByModelId.Where(g => !orderedGroups.ContainsKey(g.Key)))
        {
            orderedGroups[kvp.Key] = kvp.Value;
        }

        return orderedGroups;
    }

    /// <summary>
    /// An explicit model asset in the result wins, and two different ones throw. Otherwise the
    /// first object, in order, with a ParentModel target supplies that target's id. For objects
    /// that are not non-model dynamic assets, a ParentObjectId naming a batch model also counts.
    /// Non-model dynamic assets without a ParentModel are skipped.
    /// </summary>
    private static Guid ResolveOwningModelId(
        Streaming.Results.ChangeResult changeResult,
        HashSet<Guid> knownModelIds)
    {
        var objects = changeResult.ConversionResult.Objects;

        Guid? modelAssetId = null;
        foreach (var obj in objects)
        {
            if (obj is DomainThreeDModelDynamicAsset model && model.IsModel && model.ObjectId != Guid.Empty)
            {
                if (modelAssetId.HasValue && modelAssetId.Value != model.ObjectId)
                {
                    throw new InvalidOperationException("Change result contains multiple model assets.");
                }

                modelAssetId = model.ObjectId;
            }
        }

        if (modelAssetId.HasValue)
        {
            return modelAssetId.Value;
        }

        foreach (var obj in objects)
        {
            if (obj is DomainThreeDModelDynamicAsset candidate && !candidate.IsModel)
            {
                if (obj.ParentModel?.HasValue == true)
                {
                    return obj.ParentModel.Target.ObjectId;
                }

                continue;
            }

            if (obj.ParentModel?.HasValue == true)
            {
                return obj.ParentModel.Target.ObjectId;
            }

            if (obj.ParentObjectId is { } parentObjectId && parentObjectId != Guid.Empty && knownModelIds.Contains(parentObjectId))
            {
                return parentObjectId;
            }
        }

        // Reached when no object links to a model, for example a result holding only a non-model
        // dynamic asset with no ParentModel.
        throw new InvalidOperationException("Change result ownership could not be resolved from model asset or ParentModel.");
    }

    /// <summary>
    /// Sets the group's model asset once, from the first result that supplies one, and leaves an
    /// already set group unchanged.
    /// </summary>
    private static void UpdateModelAsset(ModelPublishGroup group, Streaming.Results.ChangeResult changeResult, Dictionary<Guid, DomainThreeDModelDynamicAsset> modelsById)
    {
        if (group.ModelAsset != null)
        {
            return;
        }

        foreach (var obj in changeResult.ConversionResult.Objects)
        {
            if (obj is DomainThreeDModelDynamicAsset model && model.IsModel)
            {
                group.ModelAsset = model;
                return;
            }

            if (obj.ParentModel?.HasValue == true && obj.ParentModel.Target.IsModel)
            {
                group.ModelAsset = obj.ParentModel.Target;
                return;
            }
        }

        // As a fallback, a ParentModel target not flagged IsModel is still accepted when its id
        // matches a model collected from the batch.
        var knownParent = changeResult.ConversionResult.Objects.FirstOrDefault(obj => obj.ParentModel?.HasValue == true && modelsById.ContainsKey(obj.ParentModel.Target.ObjectId));

        if (knownParent != null)
        {
            group.ModelAsset = knownParent.ParentModel.Target;
        }
    }

    /// <summary>
    /// Kahn's algorithm over edges that point from a referenced model to the model containing it.
    /// Models that hold no instances of other batch models start in the queue, and a model is
    /// emitted only after every model it references.
    /// </summary>
    private static List<Guid> TopologicalSortModelIds(IEnumerable<Guid> modelIds, HashSet<(Guid childModelId, Guid parentModelId)> childParentEdges)
    {
        var inDegrees = modelIds.ToDictionary(id => id, _ => 0);
        var dependentsByModel = modelIds.ToDictionary(id => id, _ => new List<Guid>());

        foreach (var edge in childParentEdges)
        {
            if (!inDegrees.ContainsKey(edge.childModelId) || !inDegrees.ContainsKey(edge.parentModelId))
            {
                continue;
            }
            dependentsByModel[edge.childModelId].Add(edge.parentModelId);
            // The edge set has already removed duplicates, so a parent's in-degree counts the
            // distinct batch models it places instances of.
            inDegrees[edge.parentModelId]++;
        }

        var queue = new Queue<Guid>(inDegrees.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var sorted = new List<Guid>(inDegrees.Count);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            sorted.Add(current);
            foreach (var dependent in dependentsByModel[current])
            {
                inDegrees[dependent]--;
                if (inDegrees[dependent] == 0)
                {
                    queue.Enqueue(dependent);
                }
            }
        }

        // Leftover models lie on a cycle. A model holding an instance of itself is one case, since
        // its in-degree never drops to zero.
        if (sorted.Count != inDegrees.Count)
        {
            throw new InvalidOperationException("Cross-model references contain a cycle.");
        }

        return sorted;
    }

    /// <summary>
    /// Holder filled during grouping. ModelAsset stays null when neither the results nor the
    /// collected models supply one.
    /// </summary>
    internal sealed class ModelPublishGroup
    {
        public DomainThreeDModelDynamicAsset ModelAsset { get; set; }
        public List<Streaming.Results.ChangeResult> ChangeResults { get; } = new();
    }
}
