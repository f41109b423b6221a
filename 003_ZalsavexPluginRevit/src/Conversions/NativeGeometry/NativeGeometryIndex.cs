using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

/// <summary>
/// Links extracted elements to native geometry type nodes. An element is present when its extracted
/// type is exported natively; elements absent from the index keep mesh export.
/// </summary>
public sealed class NativeGeometryIndex
{
    /// <summary>
    /// Shared instance returned by the builder when no element qualifies, so callers never receive
    /// null.
    /// </summary>
    public static NativeGeometryIndex Empty { get; } = new(new Dictionary<RevitElementNode, RevitElementTypeNode>());

    private readonly IReadOnlyDictionary<RevitElementNode, RevitElementTypeNode> typeNodesByElementNode;

    internal NativeGeometryIndex(IReadOnlyDictionary<RevitElementNode, RevitElementTypeNode> typeNodesByElementNode)
    {
        this.typeNodesByElementNode = typeNodesByElementNode.ThrowIfNull(nameof(typeNodesByElementNode));
    }

    /// <summary>
    /// A null node is reported as absent rather than throwing, so callers can pass optional nodes.
    /// </summary>
    public bool Contains(RevitElementNode node)
    {
        return node != null && typeNodesByElementNode.ContainsKey(node);
    }

    /// <summary>
    /// Returns null both for a null node and for an element that keeps mesh export.
    /// </summary>
    public RevitElementTypeNode GetTypeNode(RevitElementNode node)
    {
        return node != null && typeNodesByElementNode.TryGetValue(node, out var typeNode) ? typeNode : null;
    }
}
