using System;
using System.Collections.Generic;

namespace Almetia.Core.Model.Graph
{
    /// <summary>
    /// Which way edges are followed during a traversal. Zero is no direction, which a request
    /// reads as OutToInNodeTraversal.
    /// </summary>
    public enum GraphTraversalDirection
    {
        OutToInNodeTraversal = 1,
        InToOutNodeTraversal = 2,
    }

    /// <summary>
    /// Where a graph traversal starts.
    /// </summary>
    public abstract class AGraphStartCondition
    {
    }

    /// <summary>
    /// Start at every node of the given object types.
    /// </summary>
    public sealed class FromNodeTypesStartCondition : AGraphStartCondition
    {
        public IEnumerable<int> NodeTypesToStartAt { get; set; }
    }

    /// <summary>
    /// Start at the given nodes.
    /// </summary>
    public sealed class FromNodeIdStartCondition : AGraphStartCondition
    {
        public IEnumerable<Guid> StartNodeIds { get; set; }
    }

    /// <summary>
    /// Which edges a graph traversal follows.
    /// </summary>
    public abstract class AGraphTraversalCondition
    {
    }

    /// <summary>
    /// Follow edges of the given edge types in the given direction.
    /// </summary>
    public sealed class EdgeTypeTraversalCondition : AGraphTraversalCondition
    {
        public List<int> EdgeTypesToTraverse { get; set; }
        public GraphTraversalDirection TraversalDirection { get; set; }
    }

    /// <summary>
    /// Where a graph traversal stops.
    /// </summary>
    public abstract class AGraphEndCondition
    {
    }

    /// <summary>
    /// Stop at nodes of the given object types.
    /// </summary>
    public sealed class ToNodeTypesEndCondition : AGraphEndCondition
    {
        public IEnumerable<int> NodeTypesToEndAt { get; set; }
    }
}
