using System;
using System.Collections.Generic;
using System.Linq;

namespace Almetia.Core.Model.Graph
{
    /// <summary>
    /// A directed object graph: nodes are objects, edges go out of OutNodeId and into InNodeId.
    /// </summary>
    public sealed class Graph
    {
        private readonly Dictionary<Guid, List<Edge>> outEdges;
        private readonly Dictionary<Guid, List<Edge>> inEdges;

        public Graph(IEnumerable<Node> nodes, IEnumerable<Edge> edges)
        {
            Nodes = nodes.ToList();
            var edgeList = edges.ToList();
            outEdges = edgeList.GroupBy(e => e.OutNodeId).ToDictionary(g => g.Key, g => g.ToList());
            inEdges = edgeList.GroupBy(e => e.InNodeId).ToDictionary(g => g.Key, g => g.ToList());
        }

        public IReadOnlyList<Node> Nodes { get; }

        /// <summary>
        /// Edges that leave the node, or null when it has none.
        /// </summary>
        public List<Edge> GetOutNodeEdges(Guid nodeId) => outEdges.TryGetValue(nodeId, out var edges) ? edges : null;

        /// <summary>
        /// Edges that arrive at the node, or null when it has none.
        /// </summary>
        public List<Edge> GetInNodeEdges(Guid nodeId) => inEdges.TryGetValue(nodeId, out var edges) ? edges : null;
    }

    /// <summary>
    /// A graph node: an object id and its numeric object type.
    /// </summary>
    public sealed class Node
    {
        public Guid NodeId { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// A typed graph edge from OutNodeId to InNodeId.
    /// </summary>
    public sealed class Edge
    {
        public Guid EdgeId { get; set; }
        public int Type { get; set; }
        public Guid OutNodeId { get; set; }
        public Guid InNodeId { get; set; }
    }
}
