/*
 * Turns a REST graph request into the three conditions a graph query needs: where to start, which
 * edges to follow and where to stop.
 */
using System;
using Almetia.Core.Model.Graph;
using Almetia.Core.Serialization.Json.REST;


namespace Almetia.Core.Serialization.Json.Converter
{
    public static class GraphRequestConverter
    {
        public static (AGraphStartCondition, AGraphTraversalCondition, AGraphEndCondition) Convert(GraphRequest request)
        {

            return (GetStartCondition(request), GetTraversalCondition(request), GetEndCondition(request));
        }

        /// <summary>
        /// Node types win over node ids when both are given. With neither set, the start condition
        /// is null and the caller must handle that.
        /// </summary>
        private static AGraphStartCondition GetStartCondition(GraphRequest request)
        {
            if (request.StartObjectTypes != null) return new FromNodeTypesStartCondition { NodeTypesToStartAt = request.StartObjectTypes };
            if (request.StartObjectIds != null) return new FromNodeIdStartCondition() { StartNodeIds = request.StartObjectIds };

            return null;
        }

        private static EdgeTypeTraversalCondition GetTraversalCondition(GraphRequest request)
        {
            // A traversal direction whose numeric value is 0 falls back to out-to-in traversal,
            // and any other value passes through unchanged.
            return new EdgeTypeTraversalCondition
            {
                EdgeTypesToTraverse = request.EdgeTypesToTraverse,
                TraversalDirection = (int)request.TraversalDirection == 0 ? GraphTraversalDirection.OutToInNodeTraversal : request.TraversalDirection
            };


        }

        private static ToNodeTypesEndCondition GetEndCondition(GraphRequest request)
        {
            // Always built, even when no end type is given; in that case NodeTypesToEndAt is
            // simply null.
            return new ToNodeTypesEndCondition { NodeTypesToEndAt = request.EndObjectType };


        }
    }


}
