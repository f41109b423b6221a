/*
 * Routes extracted nodes to the right collections, depending on which constructor built the
 * writer. A document writer stores everything in the document node's dictionaries. A symbol writer
 * keeps instances, nested symbols and element nodes in the symbol node, and hands links, CAD link
 * types and element types to its parent writer. The Is...Seen checks read the same collections
 * that the Add methods fill, so extraction can tell when an element is already recorded.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Writes extracted nodes into a document node, or into a family symbol node for the sub-components of the symbol's
/// first instance. Under a symbol, instances become the symbol's components, nested symbols its symbols and element
/// nodes its geometry; links, CAD link types and element types belong to the document and go to the writer around it.
/// </summary>
internal sealed class ExtractedNodesWriter : IExtractedNodesWriter
{
    /// <summary>
    /// Each constructor sets only one of documentNode and symbolNode; the ! accesses below rely on
    /// the other one being the set one.
    /// </summary>
    private readonly RevitDocumentNodeBase? documentNode;
    private readonly RevitFamilySymbolNode? symbolNode;
    private readonly IExtractedNodesWriter? parent;

    public ExtractedNodesWriter(RevitDocumentNodeBase documentNode)
    {
        this.documentNode = documentNode;
    }

    public ExtractedNodesWriter(RevitFamilySymbolNode symbolNode, IExtractedNodesWriter parent)
    {
        this.symbolNode = symbolNode;
        this.parent = parent;
    }

    /// <summary>
    /// A symbol writer reads and writes the parent's link dictionaries, so links found under a
    /// symbol are recorded wherever the parent records them.
    /// </summary>
    public Dictionary<ElementId, RevitLinkDocumentNode> Links => documentNode?.Links ?? parent!.Links;

    public Dictionary<ElementId, RevitCADLinkTypeNode> CADLinks => documentNode?.CADLinks ?? parent!.CADLinks;

    /// <summary>
    /// Unlike links, nested symbols found under a symbol go into that symbol's own Symbols
    /// dictionary, not the document's.
    /// </summary>
    public Dictionary<ElementId, RevitFamilySymbolNode> Symbols => documentNode?.Symbols ?? symbolNode!.Symbols;

    public bool IsLinkSeen(ElementId elementId) => Links.ContainsKey(elementId);

    public bool IsCADLinkTypeSeen(ElementId elementId) => CADLinks.ContainsKey(elementId);

    public bool IsSymbolSeen(ElementId elementId) => Symbols.ContainsKey(elementId);

    /// <summary>
    /// For a symbol writer, an element counts as seen if it is among this symbol's geometry nodes
    /// (a linear search) or the parent reports it, for example an element already in the document's
    /// Elements.
    /// </summary>
    public bool IsElementSeen(ElementId elementId) => documentNode != null
        ? documentNode.Elements.ContainsKey(elementId) || documentNode.ElementTypes.ContainsKey(elementId)
        : symbolNode!.GeometryNodes.Exists(node => node.ElementId == elementId) || parent!.IsElementSeen(elementId);

    public bool IsInstanceSeen(ElementId elementId) =>
        (documentNode?.Instances ?? symbolNode!.Components).ContainsKey(elementId);

    /// <summary>
    /// The indexer assignment means a second node with the same ElementId replaces the first
    /// instead of throwing.
    /// </summary>
    public void AddRevitLink(RevitLinkDocumentNode linkDocumentNode) => Links[linkDocumentNode.ElementId] = linkDocumentNode;

    public void AddCADLinkType(RevitCADLinkTypeNode cadLinkTypeNode) => CADLinks[cadLinkTypeNode.ElementId] = cadLinkTypeNode;

    public void AddFamilySymbol(RevitFamilySymbolNode symbolNode) => Symbols[symbolNode.ElementId] = symbolNode;

    public void AddElement(RevitElementNode docElementNode)
    {
        if (documentNode != null)
        {
            documentNode.Elements[docElementNode.ElementId] = docElementNode;
        }
        else
        {
            // GeometryNodes is a list, so a repeated element id is appended again unless the
            // caller checked IsElementSeen first.
            symbolNode!.GeometryNodes.Add(docElementNode);
        }
    }

    public void AddElementType(RevitElementTypeNode elementTypeNode)
    {
        if (documentNode != null)
        {
            documentNode.ElementTypes[elementTypeNode.ElementId] = elementTypeNode;
        }
        else
        {
            // Element types found under a symbol are passed to the parent, so they end up where
            // the parent keeps them rather than under the symbol.
            parent!.AddElementType(elementTypeNode);
        }
    }

    public void AddInstance(RevitInstanceNodeBase revitFamilyInstanceNode) =>
        (documentNode?.Instances ?? symbolNode!.Components)[revitFamilyInstanceNode.ElementId] = revitFamilyInstanceNode;
}
