/*
 * Response shapes for a graph query: each node carries its id, numeric type and optional outgoing
 * and incoming edges, and each edge names the node at its other end.
 */
using Almetia.Core.Serialization.Json.Model.Graph;

namespace Almetia.Core.Serialization.Json.REST;

public sealed class GraphResponse
{
    public IEnumerable<NodeResponse> Nodes { get; set; } = null!;
}

public sealed class NodeResponse
{
    public Guid NodeId { get; set; }
    public int NodeType { get; set; }

    public IEnumerable<EdgeResponse>? OutEdges { get; set; }
    public IEnumerable<EdgeResponse>? InEdges { get; set; }
}

public sealed class EdgeResponse
{
    public Guid EdgeId { get; set; }
    public int EdgeType { get; set; }

    /// <summary>
    /// The node at the other end of this edge.
    /// </summary>
    public Guid ConnectedNodeId { get; set; }
}
