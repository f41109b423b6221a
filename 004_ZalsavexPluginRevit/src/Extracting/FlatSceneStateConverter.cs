/*
 * Turns a flat list of domain objects into a tree of FlatSceneStateIndex nodes keyed by Revit
 * element ids. Objects are first mapped by ObjectId. A walk then starts at the host model asset
 * and follows each asset's ContainedReferenceIds, sorting what it finds into links, CAD links,
 * symbols, element types, components, plain objects and geometry objects. One visitedAssets set is
 * shared by the whole walk, so each asset is expanded at most once and reference cycles end.
 * Assets the host never reaches are attached afterwards, and UpdateIndex reruns the same walk
 * against the parents of existing indexes.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Options;

#endregion

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Bundles a built index with its flat state and side changes; a missing changes object becomes one
/// holding two empty lists, so ZalsavexSideChanges is never null after construction.
/// </summary>
public sealed class FlatSceneStateExtractionResult
{
    public FlatSceneStateExtractionResult(FlatSceneStateIndex index,
                                          IReadOnlyList<DomainObject> flatSceneState,
                                          Core.Snapshot.ZalsavexSideChanges? zalsavexSideChanges = null)
    {
        Index = index;
        FlatSceneState = flatSceneState;
        ZalsavexSideChanges = zalsavexSideChanges
            ?? new Core.Snapshot.ZalsavexSideChanges(Array.Empty<DomainObject>(), Array.Empty<DomainObject>());
    }

    public FlatSceneStateIndex Index { get; }

    public IReadOnlyList<DomainObject> FlatSceneState { get; }

    public Core.Snapshot.ZalsavexSideChanges ZalsavexSideChanges { get; }
}

public class FlatSceneStateConverter
{
    private readonly PerfTracer perfTracer;
    private readonly ILogger<FlatSceneStateConverter> logger;
    /// <summary>
    /// Read through CurrentValue on each element-type visit, so a changed NativeGeometryExport
    /// setting applies to the next conversion without rebuilding the converter.
    /// </summary>
    private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor;

    public FlatSceneStateConverter(ILogger<FlatSceneStateConverter> logger,
                                   IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor,
                                   PerfTracer? perfTracer = null)
    {
        this.perfTracer = perfTracer;
        this.logger = logger;
        this.revitOptionsMonitor = revitOptionsMonitor;
    }

    /// <summary>
    /// Builds the index, then copies every link below each direct link into the root's
    /// LinkedModels. For example, a host linking A, where A links B, ends with both A and B there,
    /// keyed by top-level asset ObjectId. Entries already registered are kept because
    /// AddLinkedModels skips existing keys.
    /// </summary>
    public FlatSceneStateIndex ConvertToIndex(IEnumerable<DomainObject> flatSceneState,
                                              Guid hostAssetId,
                                              IReadOnlyCollection<Guid>? linkedModelIds = null)
    {
        var index = ConvertToIndexCore(flatSceneState, hostAssetId, linkedModelIds ?? Array.Empty<Guid>());
        foreach (var linkIndex in index.Links.Values)
        {
            AddLinkedModels(linkIndex, index.LinkedModels);
        }

        return index;
    }

    /// <summary>
    /// A null index becomes an empty sequence, which the overload below treats as nothing to do.
    /// </summary>
    public void UpdateIndex(FlatSceneStateIndex index,
                            IEnumerable<DomainObject> flatSceneState)
        => UpdateIndex(index is null ? Array.Empty<FlatSceneStateIndex>() : new[] { index }, flatSceneState);

    /// <summary>
    /// Refills child indexes from a new flat state. Each index that has a Parent, and whose
    /// top-level asset is still a dynamic model asset in the state, is visited again against that
    /// parent. Root indexes and assets gone from the state are skipped.
    /// </summary>
    public void UpdateIndex(IEnumerable<FlatSceneStateIndex> index,
                            IEnumerable<DomainObject> flatSceneState)
    {
        // Null or empty input on either side leaves the indexes untouched.
        if (index is null || !index.Any() || flatSceneState is null || !flatSceneState.Any())
        {
            return;
        }

        using var _ = perfTracer?.Scope("RestoreDocumentSnapshotFromState");

        var flatSceneMap = BuildFlatSceneMap(flatSceneState);

        // Shared by every index in the loop, so an asset reached while refilling one link is not
        // walked again for another.
        var visitedAssets = new HashSet<Guid>();
        foreach (var linkedModelIndex in index)
        {
            if (linkedModelIndex.Parent is null ||
                !flatSceneMap.TryGetValue(linkedModelIndex.TopLevelAsset.ObjectId, out var flatSceneLinkedModelState))
            {
                continue;
            }

            if (flatSceneLinkedModelState is not DomainThreeDModelDynamicAsset linkedModelAsset)
            {
                continue;
            }

            VisitAsset(linkedModelAsset, linkedModelIndex.Parent, visitedAssets, flatSceneMap);
        }
    }

    /// <summary>
    /// Comments and objects with an empty id are left out, so lookups never return them; when two
    /// objects share an id, the later one in the sequence wins.
    /// </summary>
    private static Dictionary<Guid, DomainObject> BuildFlatSceneMap(IEnumerable<DomainObject> flatSceneState)
    {
        var flatSceneMap = new Dictionary<Guid, DomainObject>();
        foreach (var o in flatSceneState)
        {
            if (o is DomainComment || o.ObjectId == Guid.Empty)
            {
                continue;
            }

            flatSceneMap[o.ObjectId] = o;
        }

        return flatSceneMap;
    }

    private FlatSceneStateIndex ConvertToIndexCore(IEnumerable<DomainObject> flatSceneState,
                                                   Guid hostAssetId,
                                                   IReadOnlyCollection<Guid> linkedModelIds)
    {
        using var _ = perfTracer?.Scope("RestoreDocumentSnapshotFromState");

        if (flatSceneState is null || !flatSceneState.Any())
        {
            return FlatSceneStateIndex.Empty;
        }

        var flatSceneMap = BuildFlatSceneMap(flatSceneState);
        // Falls back to the host-less index when hostAssetId is empty, is missing from the map, is
        // not a dynamic model asset, or lacks CommonTopLevelAsset.
        if (hostAssetId == Guid.Empty || !flatSceneMap.TryGetValue(hostAssetId, out var hostState) ||
            hostState is not DomainThreeDModelDynamicAsset domainRevitModel ||
            hostState.ExternalProperties?.CommonTopLevelAsset is null)
        {
            return ConvertLinkedModelsToIndex(flatSceneState, flatSceneMap);
        }

        // The host is marked visited up front, so a child referring back to it does not expand it
        // a second time.
        var visitedAssets = new HashSet<Guid>
        {
            domainRevitModel.ObjectId
        };
        var index = new FlatSceneStateIndex(domainRevitModel);
        VisitAssetChildren(domainRevitModel, false, index, visitedAssets, flatSceneMap);

        // OrderBy on a bool puts non-symbol assets (false) before symbols (true). Unreferenced
        // links, documents and CAD links are therefore walked first and claim the symbols their
        // instances use; only symbols still unclaimed land on the host index. OrderBy reads the
        // whole filtered sequence when the loop starts, so assets visited during the loop still
        // appear and are skipped by the visitedAssets checks below.
        var unvisitedSymbols = flatSceneMap.Values
                                           .OfType<DomainThreeDModelDynamicAsset>()
                                           .Where(o => !visitedAssets.Contains(o.ObjectId))
                                           .OrderBy(IsSymbolAsset);

        foreach (var unvisitedAsset in unvisitedSymbols)
        {
            // Ids the caller names as linked models go straight into LinkedModels instead of under
            // an element id in Links; every other leftover asset is classified against the host
            // index.
            if (linkedModelIds.Contains(unvisitedAsset.ObjectId))
            {
                AddUnreferencedLinkedModel(unvisitedAsset, index, visitedAssets, flatSceneMap);
            }
            else
            {
                VisitAsset(unvisitedAsset, index, visitedAssets, flatSceneMap);
            }
        }

        return index;
    }

    /// <summary>
    /// Every link or top-level document asset becomes a linked model under a root built from an
    /// empty asset. Returns Empty when none was registered, for instance when the only candidates
    /// have an empty ObjectId.
    /// </summary>
    private FlatSceneStateIndex ConvertLinkedModelsToIndex(IEnumerable<DomainObject> flatSceneState,
                                                           Dictionary<Guid, DomainObject> flatSceneStateMap)
    {
        var rootIndex = new FlatSceneStateIndex(new DomainThreeDModelDynamicAsset());
        var visitedAssets = new HashSet<Guid>();

        // Reads the original sequence rather than the map, so an asset listed twice reaches
        // AddUnreferencedLinkedModel twice and is stopped there by visitedAssets.
        var topLevelAssets = flatSceneState.OfType<DomainThreeDModelDynamicAsset>()
                                           .Where(asset => IsLinkAsset(asset) || IsTopLevelDocumentAsset(asset));
        foreach (var topLevelAsset in topLevelAssets)
        {
            AddUnreferencedLinkedModel(topLevelAsset, rootIndex, visitedAssets, flatSceneStateMap);
        }

        return rootIndex.LinkedModels.Count > 0
            ? rootIndex
            : FlatSceneStateIndex.Empty;
    }

    /// <summary>
    /// Indexes a model that no visited asset referenced. The model gets its own child index under
    /// rootIndex, and its contents are walked. The model and any links inside it are then
    /// registered in rootIndex.LinkedModels, but nothing is added to rootIndex.Links.
    /// </summary>
    private void AddUnreferencedLinkedModel(DomainThreeDModelDynamicAsset model,
                                            FlatSceneStateIndex rootIndex,
                                            HashSet<Guid> visitedAssets,
                                            Dictionary<Guid, DomainObject> flatSceneStateMap)
    {
        if (!visitedAssets.Add(model.ObjectId))
        {
            return;
        }

        var linkIndex = new FlatSceneStateIndex(model, rootIndex);
        VisitAssetChildren(model, false, linkIndex, visitedAssets, flatSceneStateMap);
        AddLinkedModels(linkIndex, rootIndex.LinkedModels);
    }

    /// <summary>
    /// Recursively flattens a link tree into one dictionary. An empty id or an existing key stops
    /// that branch, so the first index seen for an id wins and its subtree is not walked again.
    /// </summary>
    private static void AddLinkedModels(FlatSceneStateIndex linkIndex,
                                        Dictionary<Guid, FlatSceneStateIndex> linkedModels)
    {
        var objectId = linkIndex.TopLevelAsset.ObjectId;
        if (objectId == Guid.Empty || linkedModels.ContainsKey(objectId))
        {
            return;
        }

        linkedModels.Add(objectId, linkIndex);
        foreach (var childIndex in linkIndex.Links.Values)
        {
            AddLinkedModels(childIndex, linkedModels);
        }
    }

    /// <summary>
    /// isSymbolAsset is true for symbols and CAD links, so their plain contents go into
    /// GeometryObjects instead of the element-id dictionaries.
    /// </summary>
    private void VisitAssetChildren(DomainThreeDModelDynamicAsset asset,
                                    bool isSymbolAsset,
                                    FlatSceneStateIndex index,
                                    HashSet<Guid> visitedAssets,
                                    Dictionary<Guid, DomainObject> flatSceneStateMap)
    {
        VisitAsset(asset, isSymbolAsset, index, visitedAssets, flatSceneStateMap);
    }

    private void VisitAsset(DomainThreeDModelDynamicAsset asset,
                            bool isSymbolAsset,
                            FlatSceneStateIndex index,
                            HashSet<Guid> visitedAssets,
                            Dictionary<Guid, DomainObject> flatSceneStateMap)
    {
        // An asset without a reference list contributes nothing.
        if (asset.ContainedReferenceIds is null)
        {
            return;
        }

        foreach (var containedReference in asset.ContainedReferenceIds)
        {
            VisitReference(containedReference, asset, isSymbolAsset, index, visitedAssets, flatSceneStateMap);
        }
    }

    /// <summary>
    /// Accepts a reference only when it resolves in the map, carries RevitObjectBase data and names
    /// this asset as its parent. A reference failing any check is logged at trace level and
    /// dropped. Sheets are dropped silently, asset instances are followed into their referenced
    /// asset, and everything else is recorded as a plain object.
    /// </summary>
    private void VisitReference(Guid referenceObjectId,
                                DomainThreeDModelDynamicAsset asset,
                                bool isSymbolAsset,
                                FlatSceneStateIndex index,
                                HashSet<Guid> visitedAssets,
                                Dictionary<Guid, DomainObject> flatSceneStateMap)
    {
        if (!flatSceneStateMap.TryGetValue(referenceObjectId, out var valueReferenceObject))
        {
            logger.LogTrace("Referenced object doesn't exists in the scene: {AlmetiaReferenceObjectId}",
                            referenceObjectId);

            return;
        }

        // The ParentObjectId test means an object is indexed only under the asset that owns it,
        // even if other assets list it.
        if (valueReferenceObject.ExternalProperties?.RevitObjectBase is null ||
            valueReferenceObject.ParentObjectId != asset.ObjectId)
        {
            logger.LogTrace("Unsupported object {ObjectId} {Type}: RevitObjectBase {HasRevitObjectBase}, parent {ParentObjectId}, container {AssetId}.",
                            valueReferenceObject.ObjectId,
                            valueReferenceObject.GetType().Name,
                            valueReferenceObject.ExternalProperties?.RevitObjectBase is not null,
                            valueReferenceObject.ParentObjectId,
                            asset.ObjectId);

            return;
        }

        if (valueReferenceObject is DomainSheet)
        {
            return;
        }

        if (valueReferenceObject is DomainAssetInstance domainAssetInstance)
        {
            VisitAssetInstance(domainAssetInstance, isSymbolAsset, index, visitedAssets, flatSceneStateMap);
        }
        else
        {
            VisitKnownDomainObject(valueReferenceObject, isSymbolAsset, false, index);
        }
    }

    /// <summary>
    /// Makes sure the instance's referenced asset is indexed, then records the instance. Inside a
    /// symbol or CAD link, the referenced asset is registered one level up on the parent index, and
    /// the method throws if there is none. The instance is still stored on the current index with
    /// isSymbolAsset false, so it needs a valid element id. It goes into Components, or into
    /// Objects when its asset is an element type.
    /// </summary>
    private void VisitAssetInstance(DomainAssetInstance almetiaAssetInstance,
                                    bool isSymbolAsset,
                                    FlatSceneStateIndex index,
                                    HashSet<Guid> visitedAssets,
                                    Dictionary<Guid, DomainObject> flatSceneMap)
    {
        var _index = isSymbolAsset
                         ? index.Parent ?? throw new InvalidOperationException("Invalid state of the current index.")
                         : index;

        if (almetiaAssetInstance.ReferenceAssetId == Guid.Empty)
        {
            logger.LogTrace("Invalid asset reference: empty ReferenceAssetId.");

            return;
        }

        if (!flatSceneMap.TryGetValue(almetiaAssetInstance.ReferenceAssetId, out var assetState) ||
            assetState is not DomainThreeDModelDynamicAsset domainAsset)
        {
            logger.LogTrace("Missing asset in flat scene state.");

            return;
        }

        // False means the asset lacked external properties, RevitObjectBase data or, for a symbol,
        // symbol metadata; the instance is then not recorded.
        if (!VisitAsset(domainAsset, _index, visitedAssets, flatSceneMap))
        {
            logger.LogTrace("Asset of asset instance doesn't exists or invalid.");

            return;
        }

        VisitKnownDomainObject(almetiaAssetInstance,
                               false,
                               !IsElementTypeAsset(domainAsset),
                               index);
    }

    /// <summary>
    /// Symbol contents go into GeometryObjects without any element id. Everything else needs a
    /// positive ElementId and goes into ElementTypes, Components or Objects, tested in that order;
    /// for example, isElementType false with isAssetComponent true selects Components. A repeated
    /// element id in the same dictionary is logged as an error and ignored, so the first entry
    /// wins.
    /// </summary>
    private void VisitKnownDomainObject(DomainObject knownObject,
                                        bool isSymbolAsset,
                                        bool isAssetComponent,
                                        FlatSceneStateIndex index,
                                        bool isElementType = false)
    {
        if (knownObject is DomainComment)
        {
            return;
        }

        var zalsavexDataNode = new ZalsavexDataNode(knownObject);
        if (isSymbolAsset)
        {
            index.GeometryObjects.Add(zalsavexDataNode);
            return;
        }

        var elementId = knownObject.ExternalProperties?.RevitObjectBase?.ElementId;
        // Null, zero and negative ids are all rejected here.
        if (elementId is null or <= 0)
        {
            logger.LogError("Invalid ElementId in RevitObjectBase for object {ObjectId}.", knownObject.ObjectId);
            return;
        }

        var axrElementId = elementId.Value.ToElementId();

        var objectDictionary = isElementType ? index.ElementTypes :
            isAssetComponent ? index.Components : index.Objects;

        if (objectDictionary.ContainsKey(axrElementId))
        {
            logger.LogError("{Type} {ObjectId} with element ID {ElementId} already added.",
                            isAssetComponent ? "AssetInstance" : "Object",
                            knownObject.ObjectId,
                            axrElementId);

            return;
        }

        objectDictionary.Add(axrElementId, zalsavexDataNode);
    }

    /// <summary>
    /// Registers an asset by kind and walks its contents, trying link, top-level document, element
    /// type, CAD link, then symbol. It returns false only when the asset lacks the Revit data its
    /// kind needs. An asset matching no kind is left out of the index but still returns true.
    /// </summary>
    private bool VisitAsset(DomainThreeDModelDynamicAsset asset,
                            FlatSceneStateIndex index,
                            HashSet<Guid> visitedAssets,
                            Dictionary<Guid, DomainObject> flatSceneMap)
    {
        // The asset is marked visited before the property checks, so a repeated visit returns true
        // without classifying it again.
        if (!visitedAssets.Add(asset.ObjectId))
        {
            logger.LogTrace("Already visited asset {AssetId}.", asset.ObjectId);
            return true;
        }

        if (asset.ExternalProperties is not { } externalProperties)
        {
            logger.LogTrace("Referenced asset without external properties, not a Revit object.");
            return false;
        }

        if (externalProperties.RevitObjectBase is not { } revitObject)
        {
            logger.LogTrace("Invalid container asset, no RevitObject properties.");
            return false;
        }

        if (IsLinkAsset(asset))
        {
            var linkElementId = revitObject.ElementId.ToElementId();

            // An existing entry is replaced only when it reports IsHeaderOnly; a complete one is
            // kept and not walked again. The same rule holds for documents, CAD links and symbols
            // below.
            if (index.Links.TryGetValue(linkElementId, out var _existingIndex) && !_existingIndex.IsHeaderOnly)
            {
                logger.LogTrace("Link asset already processed.");
                return true;
            }

            var _index = new FlatSceneStateIndex(asset, index);
            index.Links[linkElementId] = _index;
            VisitAssetChildren(asset, false, _index, visitedAssets, flatSceneMap);
        }
        else if (IsTopLevelDocumentAsset(asset))
        {
            // Only assets with a positive ChangesetVersion are checked against the cross-model
            // instances that point at them.
            if (asset.ChangesetVersion > 0)
            {
                InvalidateVersionIfStale(asset, revitObject, flatSceneMap);
            }

            var documentElementId = revitObject.ElementId.ToElementId();
            if (index.Links.TryGetValue(documentElementId, out var documentIndex) && !documentIndex.IsHeaderOnly)
            {
                logger.LogTrace("Top-level document asset already processed.");
                return true;
            }

            var linkedModelIndex = new FlatSceneStateIndex(asset, index);
            index.Links[documentElementId] = linkedModelIndex;
            VisitAssetChildren(asset, false, linkedModelIndex, visitedAssets, flatSceneMap);
        }
        else if (IsElementTypeAsset(asset))
        {
            // Element-type assets are not walked further; NativeGeometryExport true selects
            // ElementTypes, false selects Objects.
            VisitKnownDomainObject(asset, false, false, index, revitOptionsMonitor.CurrentValue.NativeGeometryExport);
        }
        else if (IsCADLinkAsset(asset))
        {
            var linkCADElementId = revitObject.ElementId.ToElementId();

            if (index.CADLinks.TryGetValue(linkCADElementId, out var _existingIndex) && !_existingIndex.IsHeaderOnly)
            {
                logger.LogTrace("CAD link asset already processed.");
                return true;
            }

            var _index = new FlatSceneStateIndex(asset, index);
            index.CADLinks[linkCADElementId] = _index;
            // Passing true sends the CAD link's direct contents into its GeometryObjects.
            VisitAssetChildren(asset, true, _index, visitedAssets, flatSceneMap);
        }
        else if (IsSymbolAsset(asset))
        {
            // Symbols are keyed by GeometrySymbolId from the symbol metadata rather than the
            // RevitObjectBase element id, so a symbol without metadata is rejected.
            if (externalProperties.RevitSymbolMetadata is not { } revitSymbolMetadata)
            {
                logger.LogTrace("Invalid family symbol asset, no RevitSymbol properties.");
                return false;
            }

            var symbolElementId = revitSymbolMetadata.GeometrySymbolId.ToElementId();

            if (index.Symbols.TryGetValue(symbolElementId, out var _existingIndex) && !_existingIndex.IsHeaderOnly)
            {
                logger.LogTrace("Symbol asset already processed.");
                return true;
            }

            var _index = new FlatSceneStateIndex(asset, index);
            index.Symbols[symbolElementId] = _index;
            VisitAssetChildren(asset, true, _index, visitedAssets, flatSceneMap);
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive match; a missing SourceProperties or tag list counts as no match.
    /// </summary>
    private static bool HasSourceTag(DomainThreeDModelDynamicAsset asset, string tag)
        => asset.SourceProperties?.SourceTags?.Any(t => string.Equals(t,
                                                                      tag,
                                                                      StringComparison.OrdinalIgnoreCase)) ==
           true;

    private static bool IsLinkAsset(DomainThreeDModelDynamicAsset asset)
        => HasSourceTag(asset, "SubDocument");

    private static bool IsTopLevelDocumentAsset(DomainThreeDModelDynamicAsset asset)
        => asset.IsGeometryAsset() && asset.IsTopLevelAsset();

    /// <summary>
    /// Compares every cross-model instance that references this asset with the asset's
    /// ChangesetVersion. Each mismatched instance has its RevitObjectBase Version set to
    /// Guid.Empty, and so does the document once any mismatch is found. Example: ChangesetVersion 5
    /// with instances at 5 and 4 resets the second instance and the document. The objects are
    /// changed in place, and each call scans the whole map.
    /// </summary>
    private static void InvalidateVersionIfStale(DomainThreeDModelDynamicAsset asset,
                                                 DomainRevitObjectBaseData revitObjectBase,
                                                 Dictionary<Guid, DomainObject> flatSceneMap)
    {
        var hasStaleInstances = false;
        foreach (var obj in flatSceneMap.Values)
        {
            if (obj is not DomainAssetInstance { IsCrossModel: true } crossInstance)
            {
                continue;
            }

            if (crossInstance.ReferenceAssetId != asset.ObjectId)
            {
                continue;
            }

            if (crossInstance.Version != asset.ChangesetVersion)
            {
                hasStaleInstances = true;

                if (crossInstance.ExternalProperties?.RevitObjectBase is { } stalezInstanceLink)
                {
                    stalezInstanceLink.Version = Guid.Empty;
                }
            }
        }

        // Instances without RevitObjectBase still count as mismatches here, though nothing on them
        // is reset.
        if (hasStaleInstances)
        {
            revitObjectBase.Version = Guid.Empty;
        }
    }

    /// <summary>
    /// A SubAsset-tagged asset that also has symbol metadata is not a sub-asset, so it reaches the
    /// symbol branch instead.
    /// </summary>
    private static bool IsSubAsset(DomainThreeDModelDynamicAsset asset)
        => HasSourceTag(asset, "SubAsset") &&
           asset.ExternalProperties?.RevitSymbolMetadata is null;

    /// <summary>
    /// Sub-assets split on whether RevitFamilyType is present, so CAD link and element type never
    /// both match.
    /// </summary>
    private static bool IsCADLinkAsset(DomainThreeDModelDynamicAsset asset)
        => IsSubAsset(asset) && asset.ExternalProperties?.RevitFamilyType is null;

    private static bool IsElementTypeAsset(DomainThreeDModelDynamicAsset asset)
        => IsSubAsset(asset) && asset.ExternalProperties?.RevitFamilyType is not null;

    /// <summary>
    /// Any asset with symbol metadata counts, whatever its tags; this also drives the ordering in
    /// ConvertToIndexCore.
    /// </summary>
    private static bool IsSymbolAsset(DomainThreeDModelDynamicAsset asset)
        => asset.ExternalProperties?.RevitSymbolMetadata is not null;
}
