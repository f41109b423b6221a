/*
 * Request and response shapes for a graph query. The request starts from object ids or types,
 * follows chosen edge types in a set direction and stops at end types. The response lists each
 * node with its outgoing and incoming edges, and each edge gives its type and connected node.
 */
using Almetia.Core.Model.Graph;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.REST
{
    public sealed class GraphRequest
    {
        public Guid? ChangesetId { get; set; } //if null use the last changeset for the project
        public IEnumerable<Guid>? StartObjectIds { get; set; }

        public IEnumerable<int>? StartObjectTypes { get; set; }

        public List<int>? EdgeTypesToTraverse { get; set; }
        public IEnumerable<int>? EndObjectType { get; set; }

        /// <summary>
        /// If the JSON leaves this out, the direction stays OutToInNodeTraversal.
        /// </summary>
        public GraphTraversalDirection TraversalDirection { get; set; } = GraphTraversalDirection.OutToInNodeTraversal;
    }

    public sealed class GraphResponse
    {
        public IEnumerable<NodeResponse>? Nodes { get; set; }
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
        public Guid ConnectedNodeId { get; set; }
    }
}
