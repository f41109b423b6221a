/*
 * Compares the Revit scene tree against a flat scene state index of published data and builds a
 * RevitDocumentDifference of created and modified links, CAD links, symbols and element types.
 * DiffAndMap builds a single ChangesDetectionContext, holding the options, link owners and
 * published linked models, and every nested document, link and symbol visit shares it. Matched
 * nodes keep the published object IDs. Unmatched nodes get pending domain objects with new random
 * GUIDs. Links that are not found by element ID are matched through several GUID identities built
 * from link keys and scope GUIDs, and the static collectors compute the same identities.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ZalsavexDataNode = Zalsavex.Plugin.Revit.Extracting.Model.ZalsavexDataNode;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

public sealed partial class FlatSceneStateDiffer : RevitDocumentDifferBase
{
  protected override bool UpdateVersionGuidForModifiedElements => false;

  public FlatSceneStateDiffer(ILogger<FlatSceneStateDiffer> logger, PerfTracer? perfTracer = null)
    : base(logger, perfTracer)
  {
  }

  public RevitDocumentDifference DiffAndMap(
      RevitMainDocumentNode mainDocumentNode,
      FlatSceneStateIndex flatSceneStateIndex,
      ChangesDetectionOptions options)
  {
    // The context is built once per call, so link ownership and the published linked models are
    // resolved a single time for the whole tree.
    var context = new ChangesDetectionContext(
        options,
        false,
        LinkDocumentOwners.Build(mainDocumentNode, options.IsZalsavex2),
        flatSceneStateIndex.LinkedModels);
    using (PerfTracer?.Scope("DocumentDifferenceBuild"))
    {
      // The project GUID acts as the host scope for the top-level document, and VisitLinks passes
      // the hostScopeGuid it receives down to each link it visits.
      var document = VisitDocumentNode(mainDocumentNode, flatSceneStateIndex, context, options.ProjectGuid);
      // The link owners are copied onto the result so that code using the difference can see which
      // link documents this host owns.
      document.LinkOwners = context.LinkOwners;
      return document;
    }
  }

  /// <summary>
  /// Only applies to Zalsavex 2: drops newly created openings the wall conversion scheduler would not
  /// publish, so they are never uploaded as created elements.
  /// </summary>
  private static void RemoveUnpublishedWallOpenings(
      RevitDocumentNodeBase documentNode,
      Difference<RevitElementNode> elementsDiff,
      ChangesDetectionContext context)
  {
    if (!context.IsZalsavex2) return;
    // Only Created is filtered, so openings that already have a published counterpart are not
    // touched here.
    elementsDiff.Created.RemoveAll(node =>
        node.Element is Opening o
        && !ParametricWallPendingConversionsScheduler.PublishesOpening(
            documentNode, o, context.Options.NativeGeometry));
  }

  /// <summary>
  /// Each link is matched first by element ID, then on Zalsavex 2 through the published linked models,
  /// and is treated as created only when both fail.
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
    var publishedModels = context.LinkedModels;

    foreach (var linkNode in linkNodes)
    {
      var elementId = linkNode.Key;
      var node = linkNode.Value;

      // The first match is by the link's element ID in the published link index of the current
      // document.
      if (linksIndex.TryGetValue(elementId, out var linkAsset))
      {
        var diff = VisitDocumentNode(node, linkAsset, context, hostScopeGuid);
        var isModified = context.ForceUpdate || !diff.Empty;
        // The link is reported as modified only when Check accepts it and this host owns the link
        // document. Otherwise its subtree is still visited, but the resulting diff is discarded.
        if (Check(node, linkAsset, context, forceUpdate: isModified)
            && context.LinkOwners.IsOwner(node))
        {
          linksDiff.Modified.Add(diff);
        }
        continue;
      }

      // The fallback needs Zalsavex 2, at least one published linked model, and a linked document
      // that is non-null and valid. If any of these fails, the link goes straight to creation.
      if (options.IsZalsavex2 && publishedModels.Count > 0 && (node.Document?.IsValidObject ?? false))
      {
        var fallback = FindLinkedModel(node, publishedModels, options.ProjectGuid, parentScopeGuid, hostScopeGuid);
        if (fallback != null)
        {
          Logger.LogDebug(
              "Link {ElementId} not found by element ID; re-using server FSS for model {ModelId}.",
              elementId,
              fallback.TopLevelAsset.ObjectId);

          var diff = VisitDocumentNode(node, fallback, context, hostScopeGuid);
          var isModified = context.ForceUpdate || !diff.Empty;
          if (!Check(node, fallback, context, forceUpdate: isModified)
              || !context.LinkOwners.IsOwner(node))
          {
            continue;
          }

          linksDiff.Modified.Add(diff);
          continue;
        }
      }

      // With no match, the link is diffed against FlatSceneStateIndex.Empty and added to Created
      // without the owner check that modified links go through.
      var createDiff = VisitDocumentNode(node, FlatSceneStateIndex.Empty, context, hostScopeGuid);
      linksDiff.Created.Add(createDiff);
    }
  }

  /// <summary>
  /// Walks the link tree depth first and returns the distinct document IDs of the links that have a
  /// link key. A link without a key adds nothing, but its children are still walked.
  /// </summary>
  internal static IReadOnlyCollection<Guid> CollectLinkedDocumentIds(RevitDocumentNodeBase node, Guid projectGuid)
  {
    var result = new HashSet<Guid>();
    CollectLinkedDocumentIdsCore(node, projectGuid, result);
    return result;
  }

  /// <summary>
  /// Returns the host-scoped GUID and the parent-scoped legacy GUID of every link in the tree, in
  /// first-seen order, with no duplicates and no Guid.Empty values.
  /// </summary>
  internal static IReadOnlyList<Guid> CollectLegacyLinkedModelIds(RevitDocumentNodeBase node, Guid hostScopeGuid)
  {
    var result = new List<Guid>();
    var seen = new HashSet<Guid>();
    CollectLegacyLinkedModelIdsCore(node, hostScopeGuid, hostScopeGuid, result, seen);
    return result;
  }

  private static void CollectLinkedDocumentIdsCore(
      RevitDocumentNodeBase node,
      Guid projectGuid,
      HashSet<Guid> result)
  {
    foreach (var link in node.Links.Values)
    {
      var linkKey = LinkDocumentOwners.GetKey(link);
      if (linkKey is not null)
      {
        result.Add(linkKey.GetDocumentId(projectGuid));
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
    foreach (var linkEntry in node.Links)
    {
      var link = linkEntry.Value;
      AddStableGuid(GetHostScopedLinkGuid(link, hostScopeGuid), result, seen);
      var legacyStableId = GetLinkStableGuid(link, parentScopeGuid);
      AddStableGuid(legacyStableId, result, seen);
      // Each nested level is scoped by its parent link's legacy GUID, or by the inherited scope
      // when that GUID is empty, so a link's legacy identity depends on its whole chain of
      // ancestors.
      CollectLegacyLinkedModelIdsCore(link, legacyStableId == Guid.Empty ? parentScopeGuid : legacyStableId, hostScopeGuid, result, seen);
    }
  }

  /// <summary>
  /// First scans every model for a top-level asset whose document ID equals the link key's document
  /// ID. It then tries three identities in order (host-scoped, parent-scoped, project-scoped), each
  /// converted by PersistenceModelIdHelper into a model asset ID before the dictionary lookup.
  /// </summary>
  private static FlatSceneStateIndex? FindLinkedModel(
        RevitLinkDocumentNode linkNode,
        IReadOnlyDictionary<Guid, FlatSceneStateIndex> models,
        Guid projectGuid,
        Guid parentScopeGuid,
        Guid hostScopeGuid)
  {
    var key = LinkDocumentOwners.GetKey(linkNode);
    if (key is not null)
    {
      var documentId = key.GetDocumentId(projectGuid);
      var matchingModel = models.Values.FirstOrDefault(index =>
          index.TopLevelAsset.GetDocumentId() == documentId);
      if (matchingModel is not null)
      {
        return matchingModel;
      }
    }

    var candidateIdentities = new[]
    {
        GetHostScopedLinkGuid(linkNode, hostScopeGuid),
        GetLinkStableGuid(linkNode, parentScopeGuid),
        GetLinkStableGuid(linkNode, projectGuid),
    };
    foreach (var candidateId in candidateIdentities.Select(id => PersistenceModelIdHelper.ForModelAsset(id, true)))
    {
      // Empty converted IDs are skipped, so a model stored under Guid.Empty is never chosen.
      if (candidateId != Guid.Empty && models.TryGetValue(candidateId, out var match))
      {
        return match;
      }
    }

    return null;
  }

  /// <summary>
  /// The set enforces uniqueness and the list keeps first-seen order. Guid.Empty is never added.
  /// </summary>
  private static void AddStableGuid(Guid stableId, List<Guid> result, HashSet<Guid> seen)
  {
    if (stableId != Guid.Empty && seen.Add(stableId))
    {
      result.Add(stableId);
    }
  }


  /// <summary>
  /// Prefers the LinkDocumentOwners key. A link without one falls back to the legacy stable GUID
  /// computed in the host scope.
  /// </summary>
  private static Guid GetHostScopedLinkGuid(RevitLinkDocumentNode node, Guid hostScopeGuid)
  {
    var key = LinkDocumentOwners.GetKey(node);
    if (key is null)
    {
      return GetLinkStableGuid(node, hostScopeGuid);
    }

    return key.GetStableGuid(hostScopeGuid);
  }

  private static Guid GetLinkStableGuid(RevitLinkDocumentNode node, Guid scopeGuid)
  {
    var key = RevitLinkedDocumentKey.Create(node.RevitLinkType);
    // When no key can be built from the link type, the GUID is derived from the linked document
    // itself.
    return key?.GetStableGuid(scopeGuid) ?? node.Document.GetStableDocumentGuid(scopeGuid);
  }

  private void VisitCADLinks(
      Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
      Difference<RevitCADLinkDifference> cadLinksDiff,
      Dictionary<ElementId, FlatSceneStateIndex> cadLinksIndex,
      ChangesDetectionContext context,
      Guid documentAssetId)
  {
    foreach (var cadLinkNode in cadLinkNodes)
    {
      var node = cadLinkNode.Value;
      if (cadLinksIndex.TryGetValue(cadLinkNode.Key, out var cadLink))
      {
        // A matched CAD link adopts the published domain object so its ID stays the same. Check
        // then decides whether the link itself counts as modified.
        node.DomainObject = cadLink.DomainObject!;
        if (Check(node, cadLink, context))
        {
          cadLinksDiff.Modified.Add(new(node));
        }

        // remap geometry nodes from old version
        node.GeometryNodes.Clear();
        // The geometry is replaced even when Check reports no change, so every geometry node
        // carries a published domain object.
        node.GeometryNodes.AddRange(
            cadLink.GeometryObjects
                .Select(o => new RevitElementNode { DomainObject = o.DomainObject }));

        continue;
      }

      // An unmatched CAD link gets a new random ID, parented to the document asset.
      node.DomainObject = CreatePendingDomainObject(Guid.NewGuid(), documentAssetId);
      cadLinksDiff.Created.Add(new(node));
    }
  }

  private void VisitElementTypes(
      RevitDocumentNodeBase documentNode,
      Difference<RevitElementTypeNode> elementTypesDiff,
      Dictionary<ElementId, ZalsavexDataNode> elementTypesIndex,
      ChangesDetectionContext context)
  {
    // Reuses the shared element visit and supplies a factory that wraps a published domain object
    // in an element type node.
    VisitElements(
        documentNode.ElementTypes,
        elementTypesDiff,
        elementTypesIndex,
        context,
        documentNode,
        domainObject => new RevitElementTypeNode { DomainObject = domainObject });
  }

  // Visit and update the Symbols diff structure, then recurse on symbol instances, returning true if there are any new nested symbol diffs
  private bool VisitSymbols(
      Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
      Difference<RevitSymbolDifference> symbolsDiff,
      Dictionary<ElementId, FlatSceneStateIndex> symbolsIndex,
      Dictionary<ElementId, DomainObject> symbolsWithDiffs,
      ChangesDetectionContext context,
      RevitDocumentNodeBase parentNode)
  {
    var foundNewSymbolDiff = false;

    foreach (var symbolNode in symbolNodes)
    {
      var symbolId = symbolNode.Key;
      var node = symbolNode.Value;

      // A symbol already in symbolsWithDiffs, recorded by an earlier sibling or nested visit,
      // reuses that domain object and is not diffed again. This also stops repeated recursion
      // through shared nested symbols, and it still counts as a new diff for the caller.
      if (symbolsWithDiffs.TryGetValue(symbolId, out var domainObject))
      {
        node.DomainObject = domainObject;
        foundNewSymbolDiff = true;
        continue;
      }

      if (symbolsIndex.TryGetValue(symbolId, out var symbol))
      {
        // A matched symbol keeps its published object ID, wrapped in a pending object parented to
        // the document's object ID, or to Guid.Empty when the document has none.
        var id = symbol.TopLevelAsset.ObjectId;
        node.DomainObject = CreatePendingDomainObject(id, parentNode.ZalsavexObjectId ?? Guid.Empty);

        var diff = new RevitSymbolDifference(node);

        // Nested symbols are visited first so that their result can force this symbol to count as
        // modified.
        var hasNewNestedSymbol = VisitSymbols(node.Symbols, symbolsDiff, symbolsIndex, symbolsWithDiffs, context, parentNode);

        VisitInstances(
            node.Components,
            diff.Components,
            node.Symbols,
            parentNode.Links,
            parentNode.CADLinks,
            symbol.Components,
            context,
            parentAssetId: id);

        // Example: a symbol with no direct change whose nested symbol was just created gets
        // hasNewNestedSymbol = true, so Check runs with forceUpdate true.
        var forceUpdate = context.ForceUpdate || hasNewNestedSymbol || !diff.Components.Empty;
        if (Check(node, symbol, parentNode, context, forceUpdate))
        {
          symbolsDiff.Modified.Add(diff);
          // Recording the symbol here makes later occurrences of the same symbol ID reuse this
          // domain object instead of being diffed again.
          symbolsWithDiffs[symbolId] = node.DomainObject;
          foundNewSymbolDiff = true;
        }

        // remap geometry nodes from old version
        node.GeometryNodes.Clear();
        node.GeometryNodes.AddRange(symbol.GeometryObjects
            .Select(o => new RevitElementNode { DomainObject = o.DomainObject }));

        continue;
      }

      // An unmatched symbol gets a new ID and its components are visited against an empty index.
      // The nested-symbol result is ignored because the symbol is created either way.
      var newId = Guid.NewGuid();
      node.DomainObject = CreatePendingDomainObject(newId, parentNode.ZalsavexObjectId ?? Guid.Empty);
      var createDiff = new RevitSymbolDifference(node);

      VisitSymbols(node.Symbols, symbolsDiff, symbolsIndex, symbolsWithDiffs, context, parentNode);

      VisitInstances(
          node.Components,
          createDiff.Components,
          node.Symbols,
          parentNode.Links,
          parentNode.CADLinks,
          ImmutableDictionary<ElementId, IDataNode>.Empty,
          context,
          parentAssetId: newId);

      symbolsDiff.Created.Add(createDiff);
      symbolsWithDiffs[symbolId] = node.DomainObject;

      foundNewSymbolDiff = true;
    }

    return foundNewSymbolDiff;
  }
}
