using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting
{
    /// <summary>
    /// Generic traversal operations on a <see cref="FlatSceneStateIndex"/> graph.
    /// </summary>
    public static class FlatSceneStateIndexTraversal
    {
        /// <summary>
        /// Returns all plugin-owned <see cref="DomainObject"/>s in the index that must all be cleared
        /// before a new FlatSceneState can be stored. This is a depth-first traversal over
        /// <see cref="FlatSceneStateIndex.Objects"/>, <see cref="FlatSceneStateIndex.ElementTypes"/>,
        /// <see cref="FlatSceneStateIndex.GeometryObjects"/>, <see cref="FlatSceneStateIndex.Components"/>,
        /// <see cref="FlatSceneStateIndex.Links"/>, <see cref="FlatSceneStateIndex.CADLinks"/>, and
        /// <see cref="FlatSceneStateIndex.Symbols"/> (recursively).
        /// </summary>
        /// <param name="index">The root index to traverse.</param>
        public static IEnumerable<DomainObject> GetObjectsToClear(FlatSceneStateIndex index)
        {
            // Lazy: nothing is walked until the result is enumerated, and changing the index
            // during enumeration affects what is returned.
            foreach (var obj in GetObjectsToClearInternal(index))
                yield return obj;
        }

        /// <summary>
        /// Returns the plugin-owned objects to clear from a FlatSceneState.
        /// </summary>
        public static IEnumerable<DomainObject> GetObjectsToClearFromFlatSceneState(IEnumerable<DomainObject> flatSceneState, Guid modelAssetId)
        {
            // The false flag is passed through as is; the selection rules live in
            // PluginOwnedEntityHelper.
            return PluginOwnedEntityHelper.GetPluginOwnedObjectsToClear(flatSceneState, modelAssetId, false);
        }

        /// <summary>
        /// Traverses the <see cref="FlatSceneStateIndex"/> tree alongside the node hierarchy and
        /// populates each header-only index with its full FlatSceneState from the server.
        /// </summary>
        /// <param name="node">The current node in the node tree.</param>
        /// <param name="state">The corresponding index state for <paramref name="node"/>.</param>
        /// <param name="project">The Zalsavex project to fetch from.</param>
        /// <param name="transport">The transport used to fetch FlatSceneState objects.</param>
        /// <param name="flatSceneStateConverter">Used to update the index with the fetched state.</param>
        /// <param name="token">Cancellation token.</param>
        public static async Task FetchMissingAssets(
            RevitMainDocumentNode node,
            FlatSceneStateIndex state,
            DomainProject project,
            ITransport transport,
            FlatSceneStateConverter flatSceneStateConverter,
            Microsoft.Extensions.Logging.ILogger logger,
            CancellationToken token)
        {
            // A null project means nothing can be fetched, so the index is left as it is.
            if (project == null)
                return;

            await FetchMissingAssetsInternal(node, state, project, transport, flatSceneStateConverter, logger, token);
        }

        /// <summary>
        /// Traverses the <see cref="FlatSceneStateIndex"/> tree alongside the node hierarchy and
        /// populates each header-only index with its full FlatSceneState from the server using a project ID.
        /// </summary>
        /// <param name="node">The current node in the node tree.</param>
        /// <param name="state">The corresponding index state for <paramref name="node"/>.</param>
        /// <param name="projectId">The ID of the Zalsavex project to fetch from.</param>
        /// <param name="transport">The transport used to fetch FlatSceneState objects.</param>
        /// <param name="flatSceneStateConverter">Used to update the index with the fetched state.</param>
        /// <param name="token">Cancellation token.</param>
        public static async Task FetchMissingAssets(
            RevitMainDocumentNode node,
            FlatSceneStateIndex state,
            long projectId,
            ITransport transport,
            FlatSceneStateConverter flatSceneStateConverter,
            Microsoft.Extensions.Logging.ILogger logger,
            CancellationToken token)
        {
            // Only the ID is set; a project built this way carries no other fields into the
            // transport call.
            var project = new DomainProject { ProjectId = projectId };
            await FetchMissingAssetsInternal(node, state, project, transport, flatSceneStateConverter, logger, token);
        }

        private static async Task FetchMissingAssetsInternal(
            RevitMainDocumentNode node,
            FlatSceneStateIndex state,
            DomainProject project,
            ITransport transport,
            FlatSceneStateConverter flatSceneStateConverter,
            Microsoft.Extensions.Logging.ILogger logger,
            CancellationToken token)
        {
            // Starts below the root; the root index itself is never fetched here, even if it is
            // header-only.
            var nodes = GetChildren(node, state).ToList();
            // Breadth-first: one bulk request per depth level instead of one per asset; the loop
            // ends when a level has no matching children.
            while (nodes.Count > 0)
            {
                // Several nodes can share one top-level asset, so header-only indexes are grouped
                // by asset ObjectId and only the first of each group is fetched and updated; the
                // others in the group are not passed to UpdateIndex.
                var headerOnlyGroups = nodes
                    .Where(x => x.Item2.IsHeaderOnly)
                    .GroupBy(x => x.Item2.TopLevelAsset.ObjectId);

                var headerOnly = headerOnlyGroups.Select(g => g.First().Item2).ToList();

                // Skips the server round trip for a level whose indexes are already fully
                // populated.
                if (headerOnly.Count > 0)
                {
                    using (new TimeMeasurement($"Transport.GetFlatSceneStateBulk, project {project.ProjectId}, {headerOnly.Count} assets", logger))
                    {
                        var assetIds = headerOnly.Select(i => i.TopLevelAsset.ObjectId);
                        // Both true flags are passed for every asset in the batch; a failure or
                        // cancellation here ends the whole traversal with no partial retry.
                        var allComponents = await transport.GetFlatSceneStateBulk(project, assetIds, true, true, token).ConfigureAwait(false);
                        flatSceneStateConverter.UpdateIndex(headerOnly, allComponents);
                    }
                }

                // The next level pairs each child node with an index: under a link document the
                // child index itself holds the link's children, otherwise (symbols, CAD links) the
                // parent index is used, so nested symbols are looked up in the index that contains
                // this one.
                nodes = nodes
                    .SelectMany(item => GetChildren(item.Item1, item.Item1 is RevitLinkDocumentNode ? item.Item2 : item.Item2.Parent))
                    .ToList();
            }
        }

        private static IEnumerable<DomainObject> GetObjectsToClearInternal(FlatSceneStateIndex index)
        {
            foreach (var obj in index.Objects.Values
                .Concat(index.ElementTypes.Values)
                .Concat(index.GeometryObjects)
                .Concat(index.Components.Values))
            {
                // Entries without a DomainObject have nothing stored to clear and are skipped.
                if (obj.DomainObject != null)
                    yield return obj.DomainObject;
            }

            // Child indexes are cleared depth-first: the child's own top-level asset first (only
            // if plugin-owned), then everything beneath it.
            foreach (var child in index.Links.Values
                .Concat(index.CADLinks.Values)
                .Concat(index.Symbols.Values))
            {
                // Non-owned top-level assets are kept, but their contents are still walked, since
                // plugin-owned objects may sit inside them.
                if (PluginOwnedEntityHelper.IsPluginOwned(child.TopLevelAsset))
                    yield return child.TopLevelAsset;

                foreach (var obj in GetObjectsToClearInternal(child))
                    yield return obj;
            }
        }

        /// <summary>
        /// Returns (node, index) pairs for all nested Revit document children of <paramref name="node"/>,
        /// using <paramref name="index"/> to look up the corresponding <see cref="FlatSceneStateIndex"/>.
        /// </summary>
        private static IEnumerable<(RevitNodeBase node, FlatSceneStateIndex index)> GetChildren(RevitNodeBase node, FlatSceneStateIndex index)
        {
            // Only document nodes and family symbol nodes have children; any other node ends its
            // branch.
            if (node is not RevitDocumentNodeBase docNode)
            {
                // A family symbol node yields only nested symbols, never links or CAD links.
                return node is RevitFamilySymbolNode sn
                    ? FromMatching(sn.Symbols, index.Symbols)
                    : Enumerable.Empty<(RevitNodeBase, FlatSceneStateIndex)>();
            }

            return FromMatching(docNode.Symbols, index.Symbols)
                .Concat(FromMatching(docNode.Links, index.Links))
                .Concat(FromMatching(docNode.CADLinks, index.CADLinks));
        }

        private static IEnumerable<(RevitNodeBase node, FlatSceneStateIndex index)> FromMatching<T>(
            Dictionary<ElementId, T> nodeDict,
            Dictionary<ElementId, FlatSceneStateIndex> indexDict)
            where T : RevitNodeBase
        {
            // Nodes with no entry under the same ElementId in the index are dropped, so their
            // subtrees are never visited or fetched.
            foreach (var kvp in nodeDict)
            {
                if (indexDict.TryGetValue(kvp.Key, out var childIndex))
                    yield return (kvp.Value, childIndex);
            }
        }
    }
}
