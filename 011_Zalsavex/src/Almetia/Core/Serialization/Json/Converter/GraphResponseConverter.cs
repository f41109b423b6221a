/*
 * Flattens a graph into a serializable list of nodes, each carrying its outgoing and incoming
 * edges described from that node's point of view.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model.Graph;
using Almetia.Core.Serialization.Json.REST;

using System.Linq;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class GraphResponseConverter
    {

        public static GraphResponse Convert(Graph graph)
        {
            //Convert to serializable model
            var nodeResponse = new List<NodeResponse>();


            foreach (var node in graph.Nodes)
            {
                // Graph lookups may return null for a node without edges. Substituting an empty
                // list keeps the Select calls below from throwing.
                var outEdges = graph.GetOutNodeEdges(node.NodeId) ?? new List<Edge>();
                var inEdges = graph.GetInNodeEdges(node.NodeId) ?? new List<Edge>();
                // For an out-edge the connected node is its InNodeId, and for an in-edge it is its
                // OutNodeId, so ConnectedNodeId always names the node at the far end. Both edge
                // sequences are lazy LINQ projections, evaluated only when the response is
                // enumerated or serialized.
                nodeResponse.Add(new NodeResponse
                {
                    NodeId = node.NodeId,
                    NodeType = node.Type,
                    OutEdges = outEdges.Select(e =>
                        new EdgeResponse
                        {
                            EdgeId = e.EdgeId,
                            EdgeType = e.Type,
                            ConnectedNodeId = e.InNodeId
                        }


                    ),

                    InEdges = inEdges.Select(e =>
                        new EdgeResponse
                        {
                            EdgeId = e.EdgeId,
                            EdgeType = e.Type,
                            ConnectedNodeId = e.OutNodeId
                        }


                    )
                });
            }

            return new GraphResponse { Nodes = nodeResponse };

        }
    }
}
