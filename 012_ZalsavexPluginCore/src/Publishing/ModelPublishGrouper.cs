using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Groups change results by owning model and orders groups for publishing.
/// </summary>
internal static class ModelPublishGrouper
{
    /// <summary>
    /// Groups change results by owning model and returns groups in deepest-first
    /// topological order (children before parents, ties preserve original input order).
    /// Groups whose owner is not a known model asset are appended after the ordered model groups.
    /// </summary>
    public static Dictionary<Guid, ModelPublishGroup> GroupByModelDeepestFirst(
        IEnumerable<ChangeResult> changeResults)
    {
        // Reuses an existing list to avoid a copy. The input is enumerated several times below, so
        // a lazy sequence has to be materialized once.
        var resultList = changeResults as IList<ChangeResult> ?? changeResults.ToList();

        // First pass: collect all model assets and build parent-child edges
        var modelsById = new Dictionary<Guid, DomainThreeDModelDynamicAsset>();
        var modelIds = new HashSet<Guid>();

        foreach (var changeResult in resultList)
        {
            foreach (var obj in changeResult.ConversionResult.Objects)
            {
                // Objects with an empty ObjectId are ignored as model keys. A later duplicate with
                // the same ObjectId overwrites the earlier entry.
                if (obj is DomainThreeDModelDynamicAsset model && model.IsModel && model.ObjectId != Guid.Empty)
                {
                    modelsById[model.ObjectId] = model;
                    modelIds.Add(model.ObjectId);
                }
            }
        }

        // Build DAG edges: child model -> parent model (cross-model reference)
        var childParentEdges = new HashSet<(Guid ChildId, Guid ParentId)>();
        foreach (var changeResult in resultList)
        {
            foreach (var obj in changeResult.ConversionResult.Objects)
            {
                if (obj is not DomainAssetInstance instance || instance.ObjectId == Guid.Empty)
                    continue;

                var refId = instance.ReferenceAssetId;
                var parentObjId = instance.ParentObjectId ?? Guid.Empty;
                // Only instances that have both a referenced asset and a parent object can form an
                // edge between models.
                if (refId == Guid.Empty || parentObjId == Guid.Empty)
                    continue;

                // A cross-model reference: this instance belongs to one model but references an asset in another model
                if (modelsById.ContainsKey(refId) && modelsById.ContainsKey(parentObjId))
                {
                    // An edge exists only when both ends are models that appear in this same
                    // batch. References to models outside the batch do not affect the order.
                    childParentEdges.Add((refId, parentObjId)); // child references parent
                }
            }
        }

        // Second pass: group change results by owning model
        var groups = new Dictionary<Guid, ModelPublishGroup>();

        foreach (var changeResult in resultList)
        {
            // A pending result with no objects is skipped and belongs to no group. Any other empty
            // result cannot be assigned an owner, so it fails the whole grouping.
            if (changeResult.ConversionResult.Objects.Count == 0)
            {
                if (changeResult.ConversionResult is IPendingConversionResult)
                    continue;

                throw new InvalidOperationException("Change result has no domain objects to resolve model ownership.");
            }

            var ownerModelId = ResolveOwningModelId(changeResult, modelIds);

            if (!groups.TryGetValue(ownerModelId, out var group))
            {
                group = new ModelPublishGroup();
                groups[ownerModelId] = group;
            }

            group.ChangeResults.Add(changeResult);
            UpdateModelAsset(group, changeResult, modelsById);
        }

        // Third pass: topological sort and produce deepest-first ordered groups
        var orderedModelIds = TopologicalSortModelIds(modelsById.Keys, childParentEdges);

        // The result relies on Dictionary enumerating in insertion order, which holds for a
        // dictionary that only ever has entries added. Removing entries would break the publish
        // order.
        var orderedGroups = new Dictionary<Guid, ModelPublishGroup>(orderedModelIds.Count);
        foreach (var modelId in orderedModelIds)
        {
            // A model may appear only as a reference target without owning any change results in
            // this batch. Such a model has no group and is skipped.
            if (!groups.TryGetValue(modelId, out var group))
                continue;

            if (group.ModelAsset == null && modelsById.TryGetValue(modelId, out var modelAsset))
                group.ModelAsset = modelAsset;

            orderedGroups[modelId] = group;
        }

        // Add any remaining groups not in the topological sort (non-model results or unknown models)
        foreach (var kvp in groups.Where(g => !orderedGroups.ContainsKey(g.Key)))
            orderedGroups[kvp.Key] = kvp.Value;

        return orderedGroups;
    }

    /// <summary>
    /// A group of change results that belong to a single model (identified by ModelAsset.ObjectId).
    /// </summary>
    internal sealed class ModelPublishGroup
    {
        public DomainThreeDModelDynamicAsset? ModelAsset { get; set; }
        public List<ChangeResult> ChangeResults { get; } = new();
    }

    private static Guid ResolveOwningModelId(ChangeResult changeResult, HashSet<Guid> knownModelIds)
    {
        var objects = changeResult.ConversionResult.Objects;

        Guid? directModelId = null;
        foreach (var obj in objects)
        {
            if (obj is DomainThreeDModelDynamicAsset modelAsset
                && modelAsset.IsModel
                && modelAsset.ObjectId != Guid.Empty)
            {
                // The same model appearing twice is allowed. Two different models in one result
                // are rejected.
                if (directModelId is not null && directModelId.Value != modelAsset.ObjectId)
                    throw new InvalidOperationException("Change result contains multiple model assets.");

                directModelId = modelAsset.ObjectId;
            }
        }

        if (directModelId is not null)
            return directModelId.Value;

        foreach (var obj in objects)
        {
            // A non-model dynamic asset can claim ownership only through its ParentModel. Its
            // ParentObjectId is deliberately not considered, unlike other objects.
            if (obj is DomainThreeDModelDynamicAsset { IsModel: false })
            {
                if (obj.ParentModel?.HasValue == true)
                    return obj.ParentModel.Target.ObjectId;

                continue;
            }

            if (obj.ParentModel?.HasValue == true)
                return obj.ParentModel.Target.ObjectId;

            // This fallback applies only when the parent is a model seen in this batch.
            if (obj.ParentObjectId is Guid parentObjectId
                && parentObjectId != Guid.Empty
                && knownModelIds.Contains(parentObjectId))
            {
                return parentObjectId;
            }
        }

        throw new InvalidOperationException("Change result ownership could not be resolved from model asset or ParentModel.");
    }

    private static void UpdateModelAsset(ModelPublishGroup group, ChangeResult changeResult, Dictionary<Guid, DomainThreeDModelDynamicAsset> modelsById)
    {
        if (group.ModelAsset is not null)
            return;

        foreach (var obj in changeResult.ConversionResult.Objects)
        {
            if (obj is DomainThreeDModelDynamicAsset modelAsset && modelAsset.IsModel)
            {
                group.ModelAsset = modelAsset;
                return;
            }
            if (obj.ParentModel?.HasValue == true && obj.ParentModel.Target.IsModel)
            {
                group.ModelAsset = obj.ParentModel.Target;
                return;
            }
        }

        // This fallback accepts a ParentModel target whose IsModel is false, as long as its
        // ObjectId matches a model collected in this batch.
        var candidateModelObject = changeResult.ConversionResult.Objects
            .FirstOrDefault(obj => obj.ParentModel?.HasValue == true && modelsById.ContainsKey(obj.ParentModel.Target.ObjectId));

        if (candidateModelObject is not null)
            group.ModelAsset = candidateModelObject.ParentModel!.Target;
    }

    /// <summary>
    /// Topological sort of model asset ObjectIds based on cross-model edges.
    /// Returns deepest-first order (children before parents).
    /// Throws InvalidOperationException if a cycle is detected.
    /// </summary>
    private static List<Guid> TopologicalSortModelIds(
        IEnumerable<Guid> modelIds,
        HashSet<(Guid ChildId, Guid ParentId)> childParentEdges)
    {
        // Kahn's algorithm. Edges run from child to parent, so models with nothing referencing
        // them come out first. Each queue follows dictionary insertion order, which gives ties
        // their input order.
        var inDegree = modelIds.ToDictionary(id => id, _ => 0);
        var outgoing = modelIds.ToDictionary(id => id, _ => new List<Guid>());

        foreach (var (childId, parentId) in childParentEdges)
        {
            // Edges whose ends are not both known models are ignored, though the caller only adds
            // edges between known models.
            if (inDegree.ContainsKey(childId) && inDegree.ContainsKey(parentId))
            {
                outgoing[childId].Add(parentId);
                inDegree[parentId]++;
            }
        }

        var queue = new Queue<Guid>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var sorted = new List<Guid>(inDegree.Count);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            sorted.Add(current);

            foreach (var next in outgoing[current])
            {
                inDegree[next]--;
                if (inDegree[next] == 0)
                    queue.Enqueue(next);
            }
        }

        // Any model left unsorted still has a positive in-degree, which means it sits on a cycle.
        if (sorted.Count != inDegree.Count)
            throw new InvalidOperationException("Cross-model references contain a cycle.");

        return sorted;
    }
}
