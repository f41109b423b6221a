/*
 * Base class for native geometry rules and the static walk that applies them. Collect visits every
 * element of a document and, recursively, of its links, trying the rules in array order, wall
 * before slab. The first rule that selects an element decides the outcome. The selected element's
 * type id is looked up in that document's ElementTypes, and the element node is then mapped to the
 * type node, or the rule logs a missing type. In both cases no later rule is tried.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

internal abstract class NativeGeometryRule
{
    private static readonly NativeGeometryRule[] NativeGeometryRules =
    {
        new NativeWallGeometryRule(),
        new NativeBoundarySlabGeometryRule()
    };

    internal static void Collect(
        RevitDocumentNodeBase documentNode,
        Dictionary<RevitElementNode, RevitElementTypeNode> typeNodesByElementNode,
        ILogger logger)
    {
        foreach (var elementNode in documentNode.Elements.Values)
        {
            foreach (var rule in NativeGeometryRules)
            {
                // A rule that rejects the element, or selects null, lets the next rule try.
                if (!rule.TrySelect(elementNode.Element, out var selected) || selected == null)
                {
                    continue;
                }

                if (!documentNode.ElementTypes.TryGetValue(selected.GetTypeId(), out var typeNode))
                {
                    rule.LogMissingType(logger, selected);
                    // A missing type still stops the search, so the element is left out of the map
                    // and keeps mesh export.
                    break;
                }

                typeNodesByElementNode[elementNode] = typeNode;
                break;
            }
        }

        foreach (var linkNode in documentNode.Links.Values)
        {
            Collect(linkNode, typeNodesByElementNode, logger);
        }
    }

    protected abstract bool TrySelect(Element element, out Element selected);

    protected abstract void LogMissingType(ILogger logger, Element element);
}
