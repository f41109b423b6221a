using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Provides a shared, ordered traversal of owned services found in a <see cref="FlatSceneStateIndex"/>.
/// </summary>
public static class FlatSceneStateIndexTraversal
{
    /// <summary>
    /// Enumerates owned domain objects to delete for unload.
    /// Objects of a scene state are yielded before those of its nested links, CAD links and symbols.
    /// </summary>
    public static IEnumerable<DomainObject> GetObjectsToClear(FlatSceneStateIndex index)
    {
        // Wraps the recursive iterator so callers get a lazy sequence; nothing runs until
        // enumeration, and re-enumerating walks the index again.
        foreach (var obj in GetObjectsToClearInternal(index))
        {
            yield return obj;
        }
    }

    /// <summary>
    /// Enumerates plugin-owned domain objects to delete for unload from a flat scene state of the given model asset.
    /// </summary>
    public static IEnumerable<DomainObject> GetObjectsToClearFromFlatSceneState(IEnumerable<DomainObject> flatSceneState, Guid modelAssetId)
    {
        // The false flag is passed through unchanged to the helper; the model asset ID scopes
        // which objects count as owned by this model.
        return PluginOwnedEntityHelper.GetPluginOwnedObjectsToClear(flatSceneState, modelAssetId, false);
    }

    /// <summary>
    /// The flat-scene-state contains the models in the workspace project in full detail, but references only for any linked models.
    /// This method is fetches the full details for any such referenced model.
    /// It iterates layer-by-layer and post-fetch, runs <see cref="FlatSceneStateConverter.UpdateIndex"/> to update the index with the new representation.
    /// </summary>
    public static async Task FetchMissingAssets(
        RevitMainDocumentNode node,
        FlatSceneStateIndex state,
        DomainProject project,
        ITransport transport,
        FlatSceneStateConverter flatSceneStateConverter,
        ILogger logger,
        CancellationToken token)
    {
        // A null project skips fetching altogether and leaves the index untouched.
        if (project is null)
        {
            return;
        }
        await FetchMissingAssetsInternal(node, state, project, transport, flatSceneStateConverter, logger, token);
    }

    /// <inheritdoc cref="FetchMissingAssets(RevitMainDocumentNode, FlatSceneStateIndex, DomainProject, ITransport, FlatSceneStateConverter, ILogger, CancellationToken)"/>
    public static async Task FetchMissingAssets(
        RevitMainDocumentNode node,
        FlatSceneStateIndex state,
        long projectId,
        ITransport transport,
        FlatSceneStateConverter flatSceneStateConverter,
        ILogger logger,
        CancellationToken token)
    {
        // Only the ID is set on this project object; the rest of it stays at its defaults.
        var project = new DomainProject { ProjectId = projectId };
        await FetchMissingAssetsInternal(node, state, project, transport, flatSceneStateConverter, logger, token);
    }

    private static async Task FetchMissingAssetsInternal(
        RevitMainDocumentNode node,
        FlatSceneStateIndex state,
        DomainProject project,
        ITransport transport,
        FlatSceneStateConverter flatSceneStateConverter,
        ILogger logger,
        CancellationToken token)
    {
        // Starts one level below the main document, since the workspace models themselves arrive
        // in full detail.
        var currentLayer = GetChildren(node, state).ToList();
        // Ends when a layer yields no node/index pairs, so the walk never goes below a depth the
        // index can match.
        while (currentLayer.Count > 0)
        {
            // Only header-only indexes need fetching, and several link instances of the same model
            // share one top-level asset, so grouping by ObjectId requests each asset once per
            // layer.
            var toFetch = currentLayer
                .Where(x => x.index.IsHeaderOnly)
                .GroupBy(x => x.index.TopLevelAsset.ObjectId)
                .Select(g => g.First().index)
                .ToList();
            if (toFetch.Count > 0)
            {
                using var measurement = new TimeMeasurement($"Transport.GetFlatSceneStateBulk, project {project.ProjectId}, {toFetch.Count} assets", logger);
                var ids = toFetch.Select(item => item.TopLevelAsset.ObjectId);
                var fetched = await transport.GetFlatSceneStateBulk(
                                project,
                                ids,
                                includeGeometry: false,
                                includeForgeDerivatives: true, // needed to index NWC
                                token: token)
                            .ConfigureAwait(false);
                // The index must be updated before the next layer is built, because header-only
                // indexes have no child entries for the child lookup to match.
                flatSceneStateConverter.UpdateIndex(toFetch, fetched);
            }

            // move next layer
            currentLayer = [.. currentLayer.SelectMany(item =>
                GetChildren(
                    item.node,
                    item.node is RevitLinkDocumentNode
                        ? item.index
                        : item.index.Parent
                ))];
        }
    }

    /// <summary>
    /// Recursive version of <see cref="GetObjectsToClear"/>.
    /// </summary>
    private static IEnumerable<DomainObject> GetObjectsToClearInternal(FlatSceneStateIndex index)
    {
        // Entries without a domain object are skipped; every other entry is yielded whether or not
        // the plugin owns it.
        foreach (var item in index.Objects.Values.Concat(index.ElementTypes.Values).Concat(index.GeometryObjects).Concat(index.Components.Values))
        {
            if (item.DomainObject is not null)
            {
                yield return item.DomainObject;
            }
        }
        foreach (var child in index.Links.Values.Concat(index.CADLinks.Values).Concat(index.Symbols.Values))
        {
            // A child's top-level asset is yielded only when the plugin owns it, but its contents
            // are always walked.
            if (PluginOwnedEntityHelper.IsPluginOwned(child.TopLevelAsset))
            {
                yield return child.TopLevelAsset;
            }
            // The recursion is depth-first, so a child's contents follow directly after that
            // child's asset.
            foreach (var item in GetObjectsToClearInternal(child))
            {
                yield return item;
            }
        }
    }

    private static IEnumerable<(RevitNodeBase node, FlatSceneStateIndex index)> GetChildren(RevitNodeBase node, FlatSceneStateIndex index)
    {
        if (node is not RevitDocumentNodeBase docNode)
        {
            // A family symbol node can only have nested symbols; any other non-document node has
            // no children.
            return node is RevitFamilySymbolNode symbol
                ? FromMatching(symbol.Symbols, index.Symbols)
                : [];
        }
        return FromMatching(docNode.Symbols, index.Symbols)
            .Concat(FromMatching(docNode.Links, index.Links))
            .Concat(FromMatching(docNode.CADLinks, index.CADLinks));
    }

    private static IEnumerable<(RevitNodeBase node, FlatSceneStateIndex index)> FromMatching<T>(Dictionary<ElementId, T> nodeDict, Dictionary<ElementId, FlatSceneStateIndex> indexDict)
        where T : RevitNodeBase
    {
        foreach (var kvp in nodeDict)
        {
            // Node entries whose element ID has no index entry are dropped silently rather than
            // raising an error.
            if (!indexDict.TryGetValue(kvp.Key, out var childIndex))
            {
                continue;
            }
            yield return (kvp.Value, childIndex);
        }
    }
}
