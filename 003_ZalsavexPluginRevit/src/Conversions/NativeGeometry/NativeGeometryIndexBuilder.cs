/*
 * Builds one export's element-to-type index and prunes the extracted type tables to match it. With
 * native export on, NativeGeometryRule.Collect fills the map across the document and its links.
 * Afterwards every document's ElementTypes loses each type that no mapped element uses, so with
 * export off all extracted types are removed. An empty map returns the shared Empty index.
 */
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

internal static class NativeGeometryIndexBuilder
{
    internal static NativeGeometryIndex Build(
        RevitDocumentNodeBase documentNode,
        bool nativeGeometryExport,
        ILogger logger)
    {
        var typeNodesByElementNode = new Dictionary<RevitElementNode, RevitElementTypeNode>();
        if (nativeGeometryExport)
        {
            NativeGeometryRule.Collect(documentNode, typeNodesByElementNode, logger);
        }

        RemoveUnusedTypes(documentNode, new HashSet<RevitElementTypeNode>(typeNodesByElementNode.Values));

        return typeNodesByElementNode.Count == 0
            ? NativeGeometryIndex.Empty
            : new NativeGeometryIndex(typeNodesByElementNode);
    }

    private static void RemoveUnusedTypes(RevitDocumentNodeBase documentNode, HashSet<RevitElementTypeNode> usedTypeNodes)
    {
        // Ids are gathered first because removing entries while enumerating the same dictionary
        // would throw.
        var unusedTypeIds = new List<Autodesk.Revit.DB.ElementId>();
        foreach (var kvp in documentNode.ElementTypes)
        {
            if (!usedTypeNodes.Contains(kvp.Value))
            {
                unusedTypeIds.Add(kvp.Key);
            }
        }

        foreach (var id in unusedTypeIds)
        {
            documentNode.ElementTypes.Remove(id);
        }

        foreach (var linkNode in documentNode.Links.Values)
        {
            // Links reuse the same used set, since the map holds type nodes from the host document
            // and from every link.
            RemoveUnusedTypes(linkNode, usedTypeNodes);
        }
    }
}
