/*
 * Compares a Revit document tree against a pre-collected flat scene state index and records
 * created and modified links, CAD links, symbols, instances, element types and elements in a
 * RevitDocumentDifference. DiffAndMap builds a single context and calls VisitDocumentNode. That
 * method gives the document its domain object and then visits links, CAD links, symbols,
 * instances, element types and elements in that order. It calls itself for every link, passing the
 * link's own sub-index. Nodes found in the index get domain objects built from the stored IDs,
 * while unmatched nodes get new GUIDs. When a link's element ID is not found, it can still be
 * matched to a server model by document identity or by derived stable GUIDs.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Computes diffs for a <see cref="RevitMainDocumentNode"/> using only the pre-collected
/// <see cref="FlatSceneStateIndex"/> produced from the wire-format payload (no Revit API calls).
/// </summary>
public sealed class FlatSceneStateDiffer : RevitDocumentDifferBase
{
    protected override bool UpdateVersionGuidForModifiedElements => false;

    public FlatSceneStateDiffer(ILogger<FlatSceneStateDiffer> logger, PerfTracer? perfTracer = null)
        : base(logger, perfTracer)
    {
    }

    /// <summary>
    /// forceUpdate starts false, so links and symbols are only marked modified when a difference is
    /// found. Link owners are built once from the main tree, and the server's linked models travel
    /// in the context for the link fallback. The context's LinkOwners are copied onto the result
    /// only after the whole tree, nested links included, has been visited.
    /// </summary>
    public RevitDocumentDifference DiffAndMap(
        RevitMainDocumentNode mainDocumentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        ChangesDetectionOptions options)
    {
        var context = new ChangesDetectionContext(
            options,
            forceUpdate: false,
            LinkDocumentOwners.Build(mainDocumentNode, options.IsZalsavex2),
            flatSceneStateIndex.LinkedModels);

        // The perf scope spans the full recursive visit and is disposed when the method returns.
        using var _ = PerfTracer?.Scope("DocumentDifferenceBuild");
        var diff = VisitDocumentNode(mainDocumentNode, flatSceneStateIndex, context, options.ProjectGuid);
        diff.LinkOwners = context.LinkOwners;
        return diff;
    }

    private RevitDocumentDifference VisitDocumentNode(
        RevitDocumentNodeBase documentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        ChangesDetectionContext context,
        Guid hostScopeGuid)
    {
        var topLevelAsset = flatSceneStateIndex.TopLevelAsset;
        // An index without a top-level asset, or one whose ObjectId is empty, gets a fresh GUID,
        // so a new document asset is made. Otherwise the server's ID is reused.
        var documentAssetObjectId = topLevelAsset == null || topLevelAsset.ObjectId == Guid.Empty
            ? Guid.NewGuid()
            : topLevelAsset.ObjectId;

        // The raw ID remains the scope for child links, while this persisted form is what CAD
        // links and instances receive as their model ID.
        var persistedDocumentAssetId = PersistenceModelIdHelper.ForModelAsset(documentAssetObjectId, context.IsZalsavex2);

        // ChangesetVersion falls back to 0 when the index has no top-level asset.
        documentNode.DomainObject = new DomainThreeDModelDynamicAsset
        {
            ObjectId = persistedDocumentAssetId,
            ChangesetVersion = topLevelAsset?.ChangesetVersion ?? 0
        };

        RevitDocumentDifference diff = new(documentNode);

        // Link document geometry is transformed with the host model's world transform at publish
        // time, so a host world-transform move alone must not force a full link re-extract on
        // incremental publishes. The host's own anchor change still surfaces via
        // ModelOrientationDiffer below.
        Guid childHostScopeGuid = documentNode is RevitLinkDocumentNode
            ? hostScopeGuid
            : documentAssetObjectId;

        // Links are visited first, each one recursively, using a context derived through ForLinks.
        // This document's raw asset ID is the parent scope used to build stable link GUIDs.
        VisitLinks(documentNode.Links, diff.Links, flatSceneStateIndex.Links, context.ForLinks(), documentAssetObjectId, childHostScopeGuid);
        VisitCADLinks(documentNode.CADLinks, diff.CADLinks, flatSceneStateIndex.CADLinks, context, persistedDocumentAssetId);
        // A fresh symbolsWithDiffs map is passed for each document, so symbol reuse is only
        // tracked within this one document.
        VisitSymbols(documentNode.Symbols, diff.Symbols, flatSceneStateIndex.Symbols, new(), context, documentNode);
        // Receives the symbol, link and CAD link nodes that the preceding calls have just given
        // domain objects, so this call must stay after them.
        VisitInstances(documentNode.Instances, diff.Instances, documentNode.Symbols, documentNode.Links, documentNode.CADLinks, flatSceneStateIndex.Components, context,
            documentModelId: persistedDocumentAssetId);
        VisitElementTypes(documentNode, diff.ElementTypes, flatSceneStateIndex.ElementTypes, context);
        VisitElements(documentNode.Elements, diff.Elements, flatSceneStateIndex.Objects, context, documentNode,
            domainObject => new RevitElementNode { DomainObject = domainObject });
        // Runs after VisitElements so the filter sees the complete Created list.
        RemoveUnpublishedWallOpenings(documentNode, diff.Elements, context);

        // The || short-circuits: when the unit settings differ, the orientation check is not
        // called. Either result marks the document itself changed, which makes diff.Empty false
        // even when no node changed.
        if (ModelUnitSettingsDiffer(documentNode, topLevelAsset?.ModelUnitSettings, context) ||
            ModelOrientationDiffer(documentNode, topLevelAsset?.AngleToTrueNorth, context.Options))
        {
            diff.MarkHostDocumentChanged();
        }

        return diff;
    }

    /// <summary>
    /// In IsZalsavex2 mode, removes created Opening elements that
    /// ParametricWallPendingConversionsScheduler reports as not published for this document and
    /// native-geometry setting. Modified elements and other created elements are left alone.
    /// </summary>
    private static void RemoveUnpublishedWallOpenings(
        RevitDocumentNodeBase documentNode,
        Difference<RevitElementNode> elementsDiff,
        ChangesDetectionContext context)
    {
        // Dropping wall openings applies only to Zalsavex2 publishes. In other modes every created
        // opening is kept.
        if (!context.IsZalsavex2)
        {
            return;
        }

        elementsDiff.Created.RemoveAll(node =>
            node.Element is Opening opening &&
            !ParametricWallPendingConversionsScheduler.PublishesOpening(documentNode, opening, context.Options.NativeGeometry));
    }

    /// <summary>
    /// Matched links are visited again against their sub-index. They are added to Modified only
    /// when Check passes and this document owns the link. A matched link that fails that test still
    /// has its domain objects assigned by the visit. Unmatched links are visited against an empty
    /// index and always added to Created, whether owned or not.
    /// </summary>
    private void VisitLinks(
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        Difference<RevitDocumentDifference> linksDiff,
        Dictionary<ElementId, FlatSceneStateIndex> linksIndex,
        ChangesDetectionContext context,
        Guid parentScopeGuid,
        Guid hostScopeGuid)
    {
        var options = context.Options;
        var linkedModels = context.LinkedModels;

        // A link is matched in three steps: first by element ID, then, in Zalsavex2 only, by the
        // identity of the linked document among the server's models. Any link still unmatched is
        // recorded as created.
        foreach (var (elementId, linkNode) in linkNodes)
        {
            if (linksIndex.TryGetValue(elementId, out var linkIndex))
            {
                var linkDiffNode = VisitDocumentNode(
                    linkNode,
                    linkIndex,
                    context,
                    hostScopeGuid);

                // The last argument is true when the inner diff found changes or ForceUpdate is
                // set.
                if (Check(linkNode, linkIndex, context, linkDiffNode.Empty == false || context.ForceUpdate) &&
                    context.LinkOwners.IsOwner(linkNode))
                {
                    linksDiff.Modified.Add(linkDiffNode);
                }
            }
            else if (options.IsZalsavex2 && linkedModels.Count > 0 &&
                     linkNode.Document?.IsValidObject == true)
            {
                // The element-ID join above can miss a link whose published FSS the server already
                // holds, so fall back to resolving it by linked document identity.
                var reusedModel = FindLinkedModel(linkNode, linkedModels, options.ProjectGuid, parentScopeGuid, hostScopeGuid);
                if (reusedModel != null)
                {
                    Logger.LogDebug(
                        "Link {ElementId} not found by element ID; re-using server FSS for model {ModelId}.",
                        elementId,
                        reusedModel.TopLevelAsset.ObjectId);

                    var linkDiffNode = VisitDocumentNode(
                        linkNode,
                        reusedModel,
                        context,
                        hostScopeGuid);

                    if (Check(linkNode, reusedModel, context, linkDiffNode.Empty == false || context.ForceUpdate) &&
                        context.LinkOwners.IsOwner(linkNode))
                    {
                        linksDiff.Modified.Add(linkDiffNode);
                    }

                    // Skips the created-link fallback below, since the server model was reused.
                    continue;
                }

                VisitCreatedLink();
            }
            else
            {
                VisitCreatedLink();
            }

            // Captures linkNode for the current iteration. It visits the link against
            // FlatSceneStateIndex.Empty, so no part of the link is matched to earlier state.
            void VisitCreatedLink()
            {
                var linkDiffNode = VisitDocumentNode(
                    linkNode,
                    FlatSceneStateIndex.Empty,
                    context,
                    hostScopeGuid);

                linksDiff.Created.Add(linkDiffNode);
            }
        }
    }

    /// <summary>
    /// Walks the link tree depth-first and gathers the project-scoped document ID of every link
    /// that has an owner key. Links without a key add nothing, but their children are still walked.
    /// The set collapses documents that are linked more than once.
    /// </summary>
    internal static IReadOnlyCollection<Guid> CollectLinkedDocumentIds(RevitDocumentNodeBase node, Guid projectGuid)
    {
        var result = new HashSet<Guid>();
        CollectLinkedDocumentIdsCore(node, projectGuid, result);
        return result;
    }

    /// <summary>
    /// Returns up to two candidate IDs per link: one scoped to the top host and one scoped to the
    /// parent link. The list is in depth-first order with empty and repeated GUIDs dropped. At the
    /// root both scopes are hostScopeGuid.
    /// </summary>
    internal static IReadOnlyList<Guid> CollectLegacyLinkedModelIds(
        RevitDocumentNodeBase node,
        Guid hostScopeGuid)
    {
        var result = new List<Guid>();
        var seen = new HashSet<Guid>();
        CollectLegacyLinkedModelIdsCore(node, hostScopeGuid, hostScopeGuid, result, seen);
        return result;
    }

    private static void CollectLinkedDocumentIdsCore(RevitDocumentNodeBase node, Guid projectGuid, HashSet<Guid> result)
    {
        foreach (var link in node.Links.Values)
        {
            var key = LinkDocumentOwners.GetKey(link);
            if (key is not null)
            {
                result.Add(key.GetDocumentId(projectGuid));
            }

            CollectLinkedDocumentIdsCore(link, projectGuid, result);
        }
    }

    private static void CollectLegacyLinkedModelIdsCore(
        RevitDocumentNodeBase node,
        Guid parentScopeGuid,
        Guid hostScopeGuid,
        List<Guid> result,
        HashSet<Guid> seen)
    {
        foreach (var link in node.Links)
        {
            AddStableGuid(GetHostScopedLinkGuid(link.Value, hostScopeGuid), result, seen);
            var linkStableId = GetLinkStableGuid(link.Value, parentScopeGuid);
            AddStableGuid(linkStableId, result, seen);
            // A link whose stable GUID is empty passes its parent's scope down, so its children
            // are scoped as if that link were not there.
            CollectLegacyLinkedModelIdsCore(
                link.Value,
                linkStableId == Guid.Empty ? parentScopeGuid : linkStableId,
                hostScopeGuid,
                result,
                seen);
        }
    }

    /// <summary>
    /// First tries identity: the link's project-scoped document ID is compared with the document ID
    /// of each server model's top-level asset, scanning every model. If that fails, three derived
    /// GUIDs are tried in order: host-scoped, parent-scoped and project-scoped. Each is converted
    /// to a persisted model asset ID and used as a dictionary key. Returns null when none of them
    /// is found.
    /// </summary>
    private static FlatSceneStateIndex? FindLinkedModel(
        RevitLinkDocumentNode linkNode,
        IReadOnlyDictionary<Guid, FlatSceneStateIndex> models,
        Guid projectGuid,
        Guid parentScopeGuid,
        Guid hostScopeGuid)
    {
        var linkKey = LinkDocumentOwners.GetKey(linkNode);
        if (linkKey is not null)
        {
            var linkedDocumentId = linkKey.GetDocumentId(projectGuid);
            var identityMatch = models.Values.FirstOrDefault(index =>
                index.TopLevelAsset.GetDocumentId() == linkedDocumentId);

            if (identityMatch is not null)
            {
                return identityMatch;
            }
        }

        // The same link can give three different keys. For a link inside link B under host H, the
        // first key is scoped to H, the second to B's asset ID and the third to the project.
        var modelIds = new[]
            {
                GetHostScopedLinkGuid(linkNode, hostScopeGuid),
                GetLinkStableGuid(linkNode, parentScopeGuid),
                GetLinkStableGuid(linkNode, projectGuid)
            }
            .Select(id => PersistenceModelIdHelper.ForModelAsset(id, isZalsavex2: true));

        foreach (var modelId in modelIds)
        {
            if (modelId != Guid.Empty && models.TryGetValue(modelId, out var model))
            {
                return model;
            }
        }

        return null;
    }

    /// <summary>
    /// The set rejects repeats and the list keeps first-seen order, so callers get a stable,
    /// duplicate-free order.
    /// </summary>
    private static void AddStableGuid(Guid stableId, List<Guid> result, HashSet<Guid> seen)
    {
        if (stableId != Guid.Empty && seen.Add(stableId))
        {
            result.Add(stableId);
        }
    }

    /// <summary>
    /// Prefers the owner key's stable GUID scoped to the host. When there is no key, it falls back
    /// to the link-type key and then to the document's stable GUID, with the same scope.
    /// </summary>
    private static Guid GetHostScopedLinkGuid(RevitLinkDocumentNode node, Guid hostScopeGuid) =>
        LinkDocumentOwners.GetKey(node)?.GetStableGuid(hostScopeGuid) ?? GetLinkStableGuid(node, hostScopeGuid);

    /// <summary>
    /// Uses the link-type key when Create returns one, and otherwise the linked document's stable
    /// GUID within scopeGuid.
    /// </summary>
    private static Guid GetLinkStableGuid(RevitLinkDocumentNode node, Guid scopeGuid) =>
        RevitLinkedDocumentKey.Create(node.RevitLinkType)?.GetStableGuid(scopeGuid) ??
        node.Document.GetStableDocumentGuid(scopeGuid);

    /// <summary>
    /// Matched CAD links take the index's domain object and are marked modified when Check passes.
    /// Their geometry nodes are rebuilt from the index whatever the check returns. Unmatched CAD
    /// links get a pending domain object under the document asset and are listed as created, with
    /// their geometry nodes left as they were.
    /// </summary>
    private void VisitCADLinks(
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
        Difference<RevitCADLinkDifference> cadLinksDiff,
        Dictionary<ElementId, FlatSceneStateIndex> cadLinksIndex,
        ChangesDetectionContext context,
        Guid documentAssetId)
    {
        foreach (var keyValuePair in cadLinkNodes)
        {
            var cadLinkNode = keyValuePair.Value;
            if (cadLinksIndex.TryGetValue(keyValuePair.Key, out var cadLinkIndex))
            {
                cadLinkNode.DomainObject = cadLinkIndex.DomainObject;
                if (Check(cadLinkNode, cadLinkIndex, context))
                {
                    cadLinksDiff.Modified.Add(new RevitCADLinkDifference(cadLinkNode));
                }

                // Clearing first means the rebuilt list holds only the index's geometry, with no
                // earlier entries left in it.
                cadLinkNode.GeometryNodes.Clear();
                cadLinkNode.GeometryNodes.AddRange(cadLinkIndex.GeometryObjects.Select(o =>
                    new RevitElementNode { DomainObject = o.DomainObject }));
            }
            else
            {
                cadLinkNode.DomainObject = CreatePendingDomainObject(Guid.NewGuid(), documentAssetId);
                cadLinksDiff.Created.Add(new RevitCADLinkDifference(cadLinkNode));
            }
        }
    }

    private void VisitElementTypes(
        RevitDocumentNodeBase documentNode,
        Difference<RevitElementTypeNode> elementTypesDiff,
        Dictionary<ElementId, ZalsavexDataNode> elementTypesIndex,
        ChangesDetectionContext context)
    {
        VisitElements(documentNode.ElementTypes, elementTypesDiff, elementTypesIndex, context, documentNode,
            domainObject => new RevitElementTypeNode { DomainObject = domainObject });
    }

    /// <summary>
    /// Nested symbols share the same symbolsDiff and symbolsWithDiffs, so all symbols of the
    /// document end up in one flat difference. symbolsWithDiffs works as a memo: a symbol already
    /// created or modified gets the recorded domain object again and counts as a change, without
    /// being visited again. Returns true when any symbol at this level was a memo hit, was created,
    /// or passed the check.
    /// </summary>
    private bool VisitSymbols(
        Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
        Difference<RevitSymbolDifference> symbolsDiff,
        Dictionary<ElementId, FlatSceneStateIndex> symbolsIndex,
        Dictionary<ElementId, DomainObject> symbolsWithDiffs,
        ChangesDetectionContext context,
        RevitDocumentNodeBase parentNode)
    {
        bool anyChanges = false;

        foreach (var item in symbolNodes)
        {
            var symbolId = item.Key;
            var symbolNode = item.Value;
            if (symbolsWithDiffs.TryGetValue(symbolId, out var symbolWithDiff))
            {
                symbolNode.DomainObject = symbolWithDiff;
                anyChanges = true;
            }
            else
            {
                if (symbolsIndex.TryGetValue(symbolId, out var symbolIndex))
                {
                    var symbolObjectId = symbolIndex.TopLevelAsset.ObjectId;
                    // Keeps the server's object ID but builds a pending domain object whose parent
                    // is the document's object ID, or Guid.Empty when that is unset.
                    symbolNode.DomainObject = CreatePendingDomainObject(symbolObjectId, parentNode.ZalsavexObjectId ?? Guid.Empty);
                    var symbolDiff = new RevitSymbolDifference(symbolNode);

                    // Nested symbols are visited before this symbol's own check so that their
                    // changes can force it.
                    var childrenChanges = VisitSymbols(
                        symbolNode.Symbols,
                        symbolsDiff,
                        symbolsIndex,
                        symbolsWithDiffs,
                        context,
                        parentNode);

                    // Components use the symbol's object ID as their model ID, together with the
                    // document's links and CAD links.
                    VisitInstances(
                        symbolNode.Components,
                        symbolDiff.Components,
                        symbolNode.Symbols,
                        parentNode.Links,
                        parentNode.CADLinks,
                        symbolIndex.Components,
                        context,
                        documentModelId: symbolObjectId);

                    // Example: an unchanged symbol whose nested symbol was just created gets
                    // forceUpdate true here.
                    var forceUpdate = context.ForceUpdate || childrenChanges;
                    if (Check(symbolNode, symbolIndex, parentNode, context, forceUpdate))
                    {
                        symbolsDiff.Modified.Add(symbolDiff);
                        // Recording the symbol means that any later visit of the same symbol ID
                        // only reuses its domain object instead of comparing again.
                        symbolsWithDiffs[symbolId] = symbolNode.DomainObject;
                        anyChanges = true;
                    }

                    // Geometry nodes are rebuilt from the index whether or not the symbol was
                    // modified.
                    symbolNode.GeometryNodes.Clear();
                    symbolNode.GeometryNodes.AddRange(symbolIndex.GeometryObjects.Select(o =>
                        new RevitElementNode { DomainObject = o.DomainObject }));
                }
                else
                {
                    // A new symbol gets a fresh ID. The result of its nested visit is ignored
                    // because the symbol is listed as created anyway. Its components are compared
                    // against an empty dictionary, so none of them match earlier state.
                    var symbolObjectId = Guid.NewGuid();
                    symbolNode.DomainObject = CreatePendingDomainObject(symbolObjectId, parentNode.ZalsavexObjectId ?? Guid.Empty);
                    var symbolDiff = new RevitSymbolDifference(symbolNode);
                    VisitSymbols(
                        symbolNode.Symbols,
                        symbolsDiff,
                        symbolsIndex,
                        symbolsWithDiffs,
                        context,
                        parentNode);
                    VisitInstances(
                        symbolNode.Components,
                        symbolDiff.Components,
                        symbolNode.Symbols,
                        parentNode.Links,
                        parentNode.CADLinks,
                        ImmutableDictionary<ElementId, IDataNode>.Empty,
                        context,
                        documentModelId: symbolObjectId);

                    symbolsDiff.Created.Add(symbolDiff);
                    symbolsWithDiffs[symbolId] = symbolNode.DomainObject;
                    anyChanges = true;
                }
            }
        }

        return anyChanges;
    }
}
