/*
 * Clears the stored Revit version on domain objects affected by changes made on the Zalsavex side.
 * Cross-model asset instances invalidate the linked model they reference. Any other plugin change
 * loses its own version and the versions of the container assets it sits in, found by walking up
 * parent ids. Missing plugin changes clear only container versions. Container assets are gathered
 * from the index's symbol and CAD link sub-indexes, at most once per call.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting
{
    public static class ZalsavexSidePluginChangeHandler
    {
        /// <summary>
        /// Changes the objects in place and returns nothing. The container map is built lazily, and
        /// not at all when every change is a cross-model instance.
        /// </summary>
        public static void InvalidateModifiedElementVersions(FlatSceneStateIndex index,
            IReadOnlyList<DomainObject> flatSceneState,
            ZalsavexSideChanges zalsavexSideChanges)
        {
            Dictionary<Guid, DomainThreeDModelDynamicAsset>? containerAssets = null;

            foreach (DomainObject pluginChange in zalsavexSideChanges.PluginChanges)
            {
                // A cross-model instance invalidates its linked model and skips the container
                // clearing below.
                if (pluginChange is DomainAssetInstance { IsCrossModel: true } linkedModelInstance)
                {
                    InvalidateLinkedModel(index, flatSceneState, linkedModelInstance);
                    continue;
                }

                ClearVersion(pluginChange);
                containerAssets ??= CollectContainerAssets(index);
                ClearContainerAssetVersions(pluginChange, containerAssets);
            }

            foreach (DomainObject missingPluginChange in zalsavexSideChanges.MissingPluginChanges)
            {
                // Missing cross-model instances are ignored, and their linked model is not
                // invalidated.
                if (missingPluginChange is DomainAssetInstance { IsCrossModel: true })
                {
                    continue;
                }

                containerAssets ??= CollectContainerAssets(index);
                ClearContainerAssetVersions(missingPluginChange, containerAssets);
            }
        }

        private static Dictionary<Guid, DomainThreeDModelDynamicAsset> CollectContainerAssets(
            FlatSceneStateIndex index)
        {
            Dictionary<Guid, DomainThreeDModelDynamicAsset> assets = new();
            CollectContainerAssets(index, assets);
            return assets;
        }

        /// <summary>
        /// Recursion through AddContainerAsset reaches nested symbols and CAD links at any depth.
        /// Links sub-indexes are not visited.
        /// </summary>
        private static void CollectContainerAssets(FlatSceneStateIndex index,
            Dictionary<Guid, DomainThreeDModelDynamicAsset> assets)
        {
            foreach (FlatSceneStateIndex symbolIndex in index.Symbols.Values)
            {
                AddContainerAsset(symbolIndex, assets);
            }

            foreach (FlatSceneStateIndex cadLinkIndex in index.CADLinks.Values)
            {
                AddContainerAsset(cadLinkIndex, assets);
            }
        }

        private static void AddContainerAsset(FlatSceneStateIndex index,
            Dictionary<Guid, DomainThreeDModelDynamicAsset> assets)
        {
            // A top-level asset with an empty ObjectId is not added, but its sub-indexes are still
            // walked. A later index with the same id overwrites the earlier entry.
            Guid assetId = index.TopLevelAsset.ObjectId;
            if (assetId != Guid.Empty)
            {
                assets[assetId] = index.TopLevelAsset;
            }

            CollectContainerAssets(index, assets);
        }

        /// <summary>
        /// First clears the container asset that has the same id as the change, then climbs
        /// ParentObjectId through container assets. Example: for change C with parent A, A's parent
        /// B, and B's parent not in the map, the versions of A and B are cleared and the climb
        /// stops. visitedContainers ends the loop if the parent ids form a cycle.
        /// </summary>
        private static void ClearContainerAssetVersions(DomainObject change,
            Dictionary<Guid, DomainThreeDModelDynamicAsset> containerAssets)
        {
            if (change.ObjectId != Guid.Empty && containerAssets.TryGetValue(change.ObjectId,
                    out DomainThreeDModelDynamicAsset? asset))
            {
                ClearVersion(asset);
            }

            HashSet<Guid> visitedContainers = new();
            Guid? containerAssetId = change.ParentObjectId;
            while (containerAssetId.HasValue && containerAssetId.Value != Guid.Empty
                && visitedContainers.Add(containerAssetId.Value)
                && containerAssets.TryGetValue(containerAssetId.Value,
                    out DomainThreeDModelDynamicAsset? containerAsset))
            {
                ClearVersion(containerAsset);
                containerAssetId = containerAsset.ParentObjectId;
            }
        }

        private static void ClearVersion(DomainObject domainObject)
        {
            // Objects without Revit data are left as they are. Clearing means setting Version to
            // Guid.Empty.
            DomainRevitObjectBaseData? revitData = domainObject.ExternalProperties?.RevitObjectBase;
            if (revitData is null)
            {
                return;
            }

            revitData.Version = Guid.Empty;
        }

        private static void InvalidateLinkedModel(FlatSceneStateIndex index,
            IReadOnlyList<DomainObject> flatSceneState,
            DomainAssetInstance instance)
        {
            // The linked model sub-index is tried first. Only when no index matches is the flat
            // scene searched, and just the first object with that id is cleared.
            if (instance.ReferenceAssetId == Guid.Empty)
            {
                return;
            }

            FlatSceneStateIndex? linkedModelIndex = FindLinkIndex(index, instance.ReferenceAssetId);
            if (linkedModelIndex is not null)
            {
                ClearContainedVersions(linkedModelIndex);
                return;
            }

            foreach (DomainObject domainObject in flatSceneState)
            {
                if (domainObject.ObjectId == instance.ReferenceAssetId)
                {
                    ClearVersion(domainObject);
                    return;
                }
            }
        }

        /// <summary>
        /// At each level, checks LinkedModels by key, then each link's top-level asset id, then
        /// recurses depth first into that link. Returns null when nothing matches.
        /// </summary>
        private static FlatSceneStateIndex? FindLinkIndex(FlatSceneStateIndex index, Guid modelAssetId)
        {
            if (index.LinkedModels.TryGetValue(modelAssetId, out FlatSceneStateIndex? linkIndex))
            {
                return linkIndex;
            }

            foreach (FlatSceneStateIndex link in index.Links.Values)
            {
                if (link.TopLevelAsset.ObjectId == modelAssetId)
                {
                    return link;
                }

                FlatSceneStateIndex? nestedLink = FindLinkIndex(link, modelAssetId);
                if (nestedLink is not null)
                {
                    return nestedLink;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the top-level asset and every object, component and geometry node, then recurses
        /// into symbols, links and CAD links, so the whole subtree of the linked model is
        /// invalidated.
        /// </summary>
        private static void ClearContainedVersions(FlatSceneStateIndex index)
        {
            ClearVersion(index.TopLevelAsset);

            foreach (ZalsavexDataNode node in index.Objects.Values)
            {
                ClearNodeVersion(node.DomainObject);
            }

            foreach (ZalsavexDataNode node in index.Components.Values)
            {
                ClearNodeVersion(node.DomainObject);
            }

            foreach (ZalsavexDataNode node in index.GeometryObjects)
            {
                ClearNodeVersion(node.DomainObject);
            }

            foreach (FlatSceneStateIndex symbolIndex in index.Symbols.Values)
            {
                ClearContainedVersions(symbolIndex);
            }

            foreach (FlatSceneStateIndex linkIndex in index.Links.Values)
            {
                ClearContainedVersions(linkIndex);
            }

            foreach (FlatSceneStateIndex cadLinkIndex in index.CADLinks.Values)
            {
                ClearContainedVersions(cadLinkIndex);
            }
        }

        /// <summary>
        /// Nodes may hold no domain object; those are skipped.
        /// </summary>
        private static void ClearNodeVersion(DomainObject? domainObject)
        {
            if (domainObject is null)
            {
                return;
            }

            ClearVersion(domainObject);
        }
    }
}
