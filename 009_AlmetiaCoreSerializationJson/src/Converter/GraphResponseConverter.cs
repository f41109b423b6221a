/*
 * Flattens a core graph into a list of node responses, each listing its outgoing and incoming
 * edges together with the node at the other end of each edge.
 */
using System.Linq;
using Almetia.Core.Serialization.Json.REST;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class GraphResponseConverter
    {
        public static GraphResponse Convert(Almetia.Core.Model.Graph.Graph graph)
        {
            var result = new System.Collections.Generic.List<NodeResponse>();

            foreach (var node in graph.Nodes)
            {
                // A node with no recorded edges gets an empty list here, so its edge sequences are
                // empty rather than null.
                var outEdges = graph.GetOutNodeEdges(node.NodeId) ?? new System.Collections.Generic.List<Almetia.Core.Model.Graph.Edge>();
                var inEdges = graph.GetInNodeEdges(node.NodeId) ?? new System.Collections.Generic.List<Almetia.Core.Model.Graph.Edge>();

                // For an outgoing edge the other end is its InNodeId, and for an incoming edge it
                // is its OutNodeId; both edge sequences are lazy Select projections that run
                // whenever they are enumerated, such as during serialization.
                var nodeResponse = new NodeResponse()
                {
                    NodeId = node.NodeId,
                    NodeType = node.Type,
                    OutEdges = outEdges.Select(e => new EdgeResponse()
                    {
                        EdgeId = e.EdgeId,
                        EdgeType = e.Type,
                        ConnectedNodeId = e.InNodeId
                    }),
                    InEdges = inEdges.Select(e => new EdgeResponse()
                    {
                        EdgeId = e.EdgeId,
                        EdgeType = e.Type,
                        ConnectedNodeId = e.OutNodeId
                    })
                };

                result.Add(nodeResponse);
            }

            return new GraphResponse
            {
                Nodes = result
            };
        }
    }
}
