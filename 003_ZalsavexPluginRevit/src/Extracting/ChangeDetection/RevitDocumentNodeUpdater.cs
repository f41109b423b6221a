/*
 * Merges a partial delta document tree, holding only re-extracted nodes, into the stored document
 * tree in place. A delta node that matches a stored node by ElementId takes over the stored node's
 * domain object and related data, then replaces it, while unmatched delta nodes are added. Links
 * are the exception: they are merged recursively into the stored link node. ApplyPartialChanges
 * runs this merge and then drops deleted IDs.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Given a partial delta document node, and the document node from the last solution, generate a
/// complete document node.  This is needed to handle changes that are on the same element type.
/// </summary>
public class RevitDocumentNodeUpdater(ILogger<RevitDocumentNodeUpdater> logger, PerfTracer? perfTracer = null)
{
    private readonly ILogger<RevitDocumentNodeUpdater> logger = logger;

    private readonly PerfTracer? perfTracer = perfTracer;

    public void ApplyPartialChanges(
        RevitDocumentNodeBase deltaDocumentNode,
        HashSet<ElementId> deletedIds,
        RevitDocumentNodeBase documentNode)
    {
        using var _ = perfTracer?.Scope($"RevitDocumentStateUpdater {nameof(ApplyPartialChanges)}");

        // A document node without a Zalsavex object ID (null or Guid.Empty) is rejected before
        // anything is touched, so the stored tree stays unchanged.
        if ((documentNode.ZalsavexObjectId ?? Guid.Empty) == Guid.Empty)
        {
            logger.LogError("Invalid document node.");
            return;
        }

        VisitDocumentNode(deltaDocumentNode, documentNode);

        // Deletions run after the merge, so an ID present both in the delta and in deletedIds ends
        // up removed. Only Instances, Elements and ElementTypes are cleaned; Links, CADLinks and
        // Symbols keep their entries.
        foreach (var deletedId in deletedIds)
        {
            documentNode.Instances.Remove(deletedId);
            documentNode.Elements.Remove(deletedId);
            documentNode.ElementTypes.Remove(deletedId);
        }
    }

    private void VisitDocumentNode(RevitDocumentNodeBase deltaDocumentNode, RevitDocumentNodeBase documentNode)
    {
        // Links, CAD links and symbols must be merged before VisitInstances, which rejects a new
        // instance whose type ID is not yet a key in those stored collections.
        VisitLinkNodes(documentNode.Links, deltaDocumentNode.Links);
        VisitCADLinkNodes(documentNode.CADLinks, deltaDocumentNode.CADLinks);
        VisitSymbolNodes(documentNode.Symbols, deltaDocumentNode.Symbols);
        VisitBase(deltaDocumentNode.ElementTypes, documentNode.ElementTypes);
        VisitInstances(
            deltaDocumentNode.Instances,
            documentNode.Instances,
            documentNode.Links,
            documentNode.CADLinks,
            documentNode.Symbols);
        VisitBase(deltaDocumentNode.Elements, documentNode.Elements);
    }

    /// <summary>
    /// A matched delta CAD link inherits the stored domain object and geometry nodes before
    /// replacing the stored entry, so identity and cached geometry survive re-extraction.
    /// </summary>
    private static void VisitCADLinkNodes(
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinks,
        Dictionary<ElementId, RevitCADLinkTypeNode> deltaCadLinkNodes)
    {
        foreach (var deltaCadLink in deltaCadLinkNodes)
        {
            if (cadLinks.TryGetValue(deltaCadLink.Key, out var cadLink))
            {
                deltaCadLink.Value.DomainObject = cadLink.DomainObject;
                deltaCadLink.Value.GeometryNodes = cadLink.GeometryNodes;
                cadLinks[deltaCadLink.Key] = deltaCadLink.Value;
            }
            else
            {
                cadLinks.Add(deltaCadLink.Key, deltaCadLink.Value);
            }
        }
    }

    /// <summary>
    /// Recurses into each link's own document tree. A stored link receives the delta node's contents
    /// only when it has a Zalsavex object ID; otherwise the stored link stays and is not merged.
    /// </summary>
    private void VisitLinkNodes(
        Dictionary<ElementId, RevitLinkDocumentNode> links,
        Dictionary<ElementId, RevitLinkDocumentNode> deltaLinkNodes)
    {
        foreach (var deltaLinkNode in deltaLinkNodes)
        {
            if (links.TryGetValue(deltaLinkNode.Key, out var link))
            {
                // The domain object is copied onto the delta node before its ZalsavexObjectId is
                // tested.
                deltaLinkNode.Value.DomainObject = link.DomainObject;
                if (deltaLinkNode.Value.ZalsavexObjectId != null)
                {
                    // Passes the stored link as the target, so the delta's contents are merged into
                    // the node that stays in links.
                    VisitDocumentNode(deltaLinkNode.Value, link);
                }
                else
                {
                    logger.LogError("Invalid Zalsavex object ID of link node.");
                }
            }
            else
            {
                // An unknown link gets an empty node built from the delta's link type, document
                // and geometry cache. That node is added first and then filled by the same
                // recursive merge used for existing links.
                var linkNode = new RevitLinkDocumentNode(
                    deltaLinkNode.Value.RevitLinkType,
                    deltaLinkNode.Value.Document,
                    deltaLinkNode.Value.GeometryElementCache);
                links.Add(deltaLinkNode.Key, linkNode);
                VisitDocumentNode(deltaLinkNode.Value, linkNode);
            }
        }
    }

    /// <summary>
    /// A matched delta symbol receives the stored identifiers through FindAndUpdate and then
    /// replaces the stored symbol whole, including its nested symbols and components.
    /// </summary>
    private static void VisitSymbolNodes(
        Dictionary<ElementId, RevitFamilySymbolNode> symbols,
        Dictionary<ElementId, RevitFamilySymbolNode> deltaSymbolNodes)
    {
        foreach (var deltaSymbolNode in deltaSymbolNodes)
        {
            if (FindAndUpdate(deltaSymbolNode, symbols))
            {
                symbols[deltaSymbolNode.Key] = deltaSymbolNode.Value;
            }
            else
            {
                symbols.Add(deltaSymbolNode.Key, deltaSymbolNode.Value);
            }
        }
    }

    /// <summary>
    /// Copies identity from the stored symbol onto the delta symbol. This happens first,
    /// recursively, for nested symbols and components that have a stored counterpart under the same
    /// key, then for the symbol itself (domain object and geometry nodes). Nested delta entries
    /// without a counterpart keep what they had. Returns false, changing nothing, when the key is
    /// not stored.
    /// </summary>
    private static bool FindAndUpdate(
        KeyValuePair<ElementId, RevitFamilySymbolNode> deltaSymbolNode,
        Dictionary<ElementId, RevitFamilySymbolNode> symbols)
    {
        if (symbols.TryGetValue(deltaSymbolNode.Key, out var symbol))
        {
            foreach (var deltaNestedNode in deltaSymbolNode.Value.Symbols)
            {
                FindAndUpdate(deltaNestedNode, symbol.Symbols);
            }

            foreach (var deltaNestedNode in deltaSymbolNode.Value.Components)
            {
                FindAndUpdate(deltaNestedNode, symbol.Components);
            }

            deltaSymbolNode.Value.DomainObject = symbol.DomainObject;
            deltaSymbolNode.Value.GeometryNodes = symbol.GeometryNodes;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A matched instance takes over the stored domain object and asset, then replaces the stored
    /// instance. A new instance is added only when its ElementType ID is a key of the collection
    /// that fits its kind: links for link instances, CAD links for import instances, symbols for
    /// family instances. Otherwise an error is logged and the instance is dropped. A new instance
    /// of any other node type is not added and nothing is logged.
    /// </summary>
    private void VisitInstances<TNode>(
        Dictionary<ElementId, TNode> deltaElements,
        Dictionary<ElementId, TNode> elements,
        Dictionary<ElementId, RevitLinkDocumentNode> links,
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinks,
        Dictionary<ElementId, RevitFamilySymbolNode> symbols) where TNode: RevitInstanceNodeBase
    {
        foreach (var deltaInstanceNode in deltaElements)
        {
            if (elements.TryGetValue(deltaInstanceNode.Key, out var element))
            {
                deltaInstanceNode.Value.DomainObject = element.DomainObject;
                deltaInstanceNode.Value.Asset = element.Asset;
                elements[deltaInstanceNode.Key] = deltaInstanceNode.Value;
            }
            else
            {
                switch (deltaInstanceNode.Value)
                {
                    case RevitLinkInstanceNode:
                    {
                        if (links.TryGetValue(deltaInstanceNode.Value.ElementType.Id, out _))
                        {
                            elements.Add(deltaInstanceNode.Key, deltaInstanceNode.Value);
                        }
                        else
                        {
                            logger.LogError("The referenced link asset is unknown or invalid.");
                        }

                        break;
                    }
                    case RevitImportInstanceNode:
                    {
                        if (cadLinks.TryGetValue(deltaInstanceNode.Value.ElementType.Id, out _))
                        {
                            elements.Add(deltaInstanceNode.Key, deltaInstanceNode.Value);
                        }
                        else
                        {
                            logger.LogError("The referenced CAD link asset is unknown or invalid.");
                        }

                        break;
                    }
                    case RevitFamilyInstanceNode:
                    {
                        if (symbols.TryGetValue(deltaInstanceNode.Value.ElementType.Id, out _))
                        {
                            elements.Add(deltaInstanceNode.Key, deltaInstanceNode.Value);
                        }
                        else
                        {
                            logger.LogError("The referenced symbol asset is unknown or invalid.");
                        }

                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same replace-or-add merge as for symbols, but without nested collections. FindAndUpdate
    /// carries over the domain object and, for instance nodes, the asset.
    /// </summary>
    private static void VisitBase<TNode>(
        Dictionary<ElementId, TNode> deltaElements,
        Dictionary<ElementId, TNode> elements) where TNode: RevitNodeBase
    {
        foreach (var deltaElement in deltaElements)
        {
            if (FindAndUpdate(deltaElement, elements))
            {
                elements[deltaElement.Key] = deltaElement.Value;
            }
            else
            {
                elements.Add(deltaElement.Key, deltaElement.Value);
            }
        }
    }

    /// <summary>
    /// Generic counterpart of the symbol FindAndUpdate. The Asset is copied only when both the
    /// delta and the stored node are instance nodes; a delta instance matched against a stored
    /// non-instance node keeps its own Asset.
    /// </summary>
    private static bool FindAndUpdate<TNode>(
        KeyValuePair<ElementId, TNode> deltaElement,
        Dictionary<ElementId, TNode> elements) where TNode: RevitNodeBase
    {
        if (elements.TryGetValue(deltaElement.Key, out var element))
        {
            deltaElement.Value.DomainObject = element.DomainObject;
            if (deltaElement.Value is RevitInstanceNodeBase deltaInstanceNode &&
                element is RevitInstanceNodeBase instanceNode)
            {
                deltaInstanceNode.Asset = instanceNode.Asset;
            }

            return true;
        }

        return false;
    }
}
