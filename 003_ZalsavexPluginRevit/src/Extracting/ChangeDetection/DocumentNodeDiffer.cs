/*
 * Compares a freshly extracted Revit document tree with the one from the previous run. For each
 * kind of node, it records which entries were created or modified and hands each current node the
 * domain object it should carry forward. DiffAndMap builds a shared ChangesDetectionContext and
 * starts the walk through VisitDocumentNode, which VisitLinks calls again for each linked
 * document, so the walk recurses through nested links and nested family symbols. A node missing
 * from a previous collection can still be matched from the previous node's UnusedAssets. Entries
 * that disappeared are moved into the current node's UnusedAssets.
 */
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

public sealed partial class DocumentNodeDiffer(
    ILogger<DocumentNodeDiffer> logger,
    PerfTracer? perfTracer = null) : RevitDocumentDifferBase(logger, perfTracer)
{
    protected override bool UpdateVersionGuidForModifiedElements => true;

    /// <summary>
    /// The outline flag and link owner map are computed once and travel in the context through the
    /// whole recursive walk. The owners are copied onto the returned difference because otherwise
    /// only the context holds them.
    /// </summary>
    public RevitDocumentDifference DiffAndMap(
        RevitMainDocumentNode current,
        RevitMainDocumentNode previous,
        ChangesDetectionOptions options)
    {
        var outlineModified = current.Outline.OutlineModified(previous.Outline);
        var linkOwners = LinkDocumentOwners.Build(current, options.IsZalsavex2);
        var context = new ChangesDetectionContext(options, outlineModified, linkOwners);

        using var _ = PerfTracer?.Scope("DocumentDifferenceBuild");
        var diff = VisitDocumentNode(current, previous, context);
        diff.LinkOwners = context.LinkOwners;
        return diff;
    }

    /// <summary>
    /// A matched link is reported as modified only when Check accepts it. forceUpdate is raised
    /// whenever anything inside the linked document changed, so a change deep in a link also flags
    /// the link itself.
    /// </summary>
    private void VisitLinks(
        RevitDocumentNodeBase current,
        Difference<RevitDocumentDifference> linksDiff,
        RevitDocumentNodeBase previous,
        ChangesDetectionContext context)
    {
        foreach (var (revitId, currentLink) in current.Links)
        {
            // A link missing from previous.Links may have been archived earlier, so it is revived
            // from previous.UnusedAssets and dropped from current.UnusedAssets.
            if (!previous.Links.TryGetValue(revitId, out var previousLink) &&
                previous.UnusedAssets.TryGetValue(revitId, out var node) &&
                node is RevitLinkDocumentNode linkNode)
            {
                previousLink = linkNode;
                current.UnusedAssets.Remove(revitId);
            }

            if (previousLink != null)
            {
                var linkDiff = VisitDocumentNode(currentLink, previousLink, context);
                bool forceUpdate = context.ForceUpdate || !linkDiff.Empty;
                if (Check(currentLink, previousLink, context, forceUpdate))
                {
                    linksDiff.Modified.Add(linkDiff);
                }
            }
            else
            {
                // A new link is diffed against an empty link node built from the same link type,
                // document and geometry cache, so everything inside it comes out as created.
                var emptyPreviousLink = new RevitLinkDocumentNode(
                    currentLink.RevitLinkType,
                    currentLink.Document,
                    currentLink.GeometryElementCache);
                var linkDiff = VisitDocumentNode(currentLink, emptyPreviousLink, context);
                linksDiff.Created.Add(linkDiff);
            }
        }

        AddRemovedToArchive(current.Links, previous.Links, current.UnusedAssets);
    }

    /// <summary>
    /// CAD links are not recursed into; only the domain object is settled. A matched link keeps the
    /// previous domain object, and a new one gets a pending domain object with a fresh GUID under
    /// documentAssetId.
    /// </summary>
    private void VisitCADLinks(
        RevitDocumentNodeBase current,
        Difference<RevitCADLinkDifference> cadLinksDiff,
        RevitDocumentNodeBase previous,
        ChangesDetectionContext context,
        Guid documentAssetId)
    {
        foreach (var (revitId, currentLink) in current.CADLinks)
        {
            if (!previous.CADLinks.TryGetValue(revitId, out var previousLink) &&
                previous.UnusedAssets.TryGetValue(revitId, out var node) &&
                node is RevitCADLinkTypeNode linkNode)
            {
                previousLink = linkNode;
                current.UnusedAssets.Remove(revitId);
            }

            if (previousLink != null)
            {
                currentLink.DomainObject = previousLink.DomainObject;
                if (Check(currentLink, previousLink, context))
                {
                    cadLinksDiff.Modified.Add(new RevitCADLinkDifference(currentLink));
                }
            }
            else
            {
                currentLink.DomainObject = CreatePendingDomainObject(Guid.NewGuid(), documentAssetId);
                cadLinksDiff.Created.Add(new RevitCADLinkDifference(currentLink));
            }
        }

        AddRemovedToArchive(current.CADLinks, previous.CADLinks, current.UnusedAssets);
    }

    private void VisitElementTypes(
        RevitDocumentNodeBase current,
        Difference<RevitElementTypeNode> elementTypesDiff,
        RevitDocumentNodeBase previous,
        ChangesDetectionContext context)
    {
        VisitElements(
            current.ElementTypes,
            elementTypesDiff,
            previous.ElementTypes,
            context,
            current,
            domainObject => new RevitElementTypeNode { DomainObject = domainObject });
    }

    /// <summary>
    /// Adds every diffed symbol, nested ones included, to the one flat symbolsDiff.
    /// symbolsWithDiffs maps already handled symbol IDs to their domain objects, so a symbol
    /// reached again reuses that object instead of being diffed and added twice. Returns true when
    /// any symbol at this level was created, modified or found in that map.
    /// </summary>
    private bool VisitSymbols(
        ISymbolContainerNode current,
        Difference<RevitSymbolDifference> symbolsDiff,
        ISymbolContainerNode? previous,
        Dictionary<ElementId, DomainObject> symbolsWithDiffs,
        ChangesDetectionContext context,
        RevitDocumentNodeBase parentNode)
    {
        var diffGenerated = false;
        foreach (var (revitId, currentSymbol) in current.Symbols)
        {
            if (symbolsWithDiffs.TryGetValue(revitId, out var domainObject))
            {
                currentSymbol.DomainObject = domainObject;
                diffGenerated = true;
            }
            else
            {
                RevitFamilySymbolNode? previousSymbol = null;
                // When previous is null (inside a new symbol), both lookups yield false and the
                // symbol takes the creation branch.
                if ((previous?.Symbols.TryGetValue(revitId, out previousSymbol) ?? false) == false &&
                    (previous?.UnusedAssets.TryGetValue(revitId, out var node) ?? false) &&
                    node is RevitFamilySymbolNode symbolNode)
                {
                    previousSymbol = symbolNode;
                    current.UnusedAssets.Remove(revitId);
                }

                // A previous symbol without a Zalsavex object ID is handled like a new one and gets a
                // fresh GUID.
                if (previousSymbol != null && previousSymbol.ZalsavexObjectId != null)
                {
                    var assetId = previousSymbol.ZalsavexObjectId.Value;
                    // The asset ID from the previous run is kept; the parent is the document
                    // node's ZalsavexObjectId, or Guid.Empty when it has none.
                    currentSymbol.DomainObject = CreatePendingDomainObject(assetId, parentNode.ZalsavexObjectId ?? Guid.Empty);
                    var symbolDiff = new RevitSymbolDifference(currentSymbol);
                    // Nested symbols are diffed first so that their result can make this symbol
                    // count as modified.
                    var symbolsModified = VisitSymbols(
                        currentSymbol,
                        symbolsDiff,
                        previousSymbol,
                        symbolsWithDiffs,
                        context,
                        parentNode);

                    VisitInstances(
                        currentSymbol.Components,
                        symbolDiff.Components,
                        currentSymbol!.Symbols,
                        parentNode.Links,
                        parentNode.CADLinks,
                        previousSymbol.Components,
                        context,
                        assetId);

                    // Non-short-circuit OR: all operands are already computed, so the result is
                    // the same as with ||.
                    var elementModified = context.ForceUpdate | symbolsModified | !symbolDiff.Components.Empty;
                    // A symbol that Check rejects is neither reported nor recorded in
                    // symbolsWithDiffs, and it leaves diffGenerated unchanged.
                    if (!Check(currentSymbol, previousSymbol, parentNode, context, elementModified))
                    {
                        continue;
                    }

                    symbolsDiff.Modified.Add(symbolDiff);
                    symbolsWithDiffs[revitId] = currentSymbol.DomainObject;
                    diffGenerated = true;
                }
                else
                {
                    // Its nested symbols and components are diffed against nothing, so they all
                    // come out as created. The nested walk's return value is not needed because a
                    // new symbol is always reported.
                    var assetId = Guid.NewGuid();
                    currentSymbol.DomainObject = CreatePendingDomainObject(assetId, parentNode.ZalsavexObjectId ?? Guid.Empty);
                    var symbolDiff = new RevitSymbolDifference(currentSymbol);
                    VisitSymbols(currentSymbol, symbolsDiff, null, symbolsWithDiffs, context, parentNode);
                    VisitInstances(
                        currentSymbol.Components,
                        symbolDiff.Components,
                        currentSymbol.Symbols,
                        parentNode.Links,
                        parentNode.CADLinks,
                        ImmutableDictionary<ElementId, IDataNode>.Empty,
                        context,
                        assetId);

                    symbolsDiff.Created.Add(symbolDiff);
                    symbolsWithDiffs[revitId] = currentSymbol.DomainObject;
                    diffGenerated = true;
                }
            }
        }

        // Archiving needs a previous container; for a brand-new symbol nothing can have been
        // removed.
        if (previous != null)
        {
            AddRemovedToArchive(current.Symbols, previous.Symbols, current.UnusedAssets);
        }

        return diffGenerated;
    }

    /// <summary>
    /// Moves each entry of previous whose key is absent from current into archive, overwriting an
    /// archive entry with the same key. Example: previous keys {A, B} and current keys {B, C} put A
    /// into the archive.
    /// </summary>
    private static void AddRemovedToArchive<T>(
        Dictionary<ElementId, T> current,
        Dictionary<ElementId, T> previous,
        Dictionary<ElementId, RevitNodeBase> archive)
        where T: RevitNodeBase
    {
        foreach (var kvp in previous.Where(kvp => !current.ContainsKey(kvp.Key)))
        {
            archive[kvp.Key] = kvp.Value;
        }
    }
}
