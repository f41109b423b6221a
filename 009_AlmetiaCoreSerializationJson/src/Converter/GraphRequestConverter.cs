/*
 * Splits a REST graph request into the start, traversal and end conditions of a core graph query,
 * and returns them together as one tuple.
 */
using Almetia.Core.Model.Graph;
using Almetia.Core.Serialization.Json.REST;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class GraphRequestConverter
    {
        public static (AGraphStartCondition startCondition, AGraphTraversalCondition traversalCondition,
                AGraphEndCondition endCondition)
            Convert(GraphRequest request)
        {
            return (GetStartCondition(request), GetTraversalCondition(request), GetEndCondition(request));
        }

        private static AGraphStartCondition GetStartCondition(GraphRequest request)
        {
            // Node types take precedence: when both StartObjectTypes and StartObjectIds are set,
            // the ids are ignored.
            if (request.StartObjectTypes != null)
                return new FromNodeTypesStartCondition
                {
                    NodeTypesToStartAt = request.StartObjectTypes
                };

            if (request.StartObjectIds != null)
                return new FromNodeIdStartCondition
                {
                    StartNodeIds = request.StartObjectIds
                };

            // With neither start field set, the tuple's start condition is null, while the
            // traversal and end conditions are always created.
            return null;
        }

        private static EdgeTypeTraversalCondition GetTraversalCondition(GraphRequest request)
        {
            return new EdgeTypeTraversalCondition
            {
                EdgeTypesToTraverse = request.EdgeTypesToTraverse,
                TraversalDirection = request.TraversalDirection
            };
        }

        /// <summary>
        /// EndObjectType is passed through as it is, so a null value still yields an end condition
        /// object, only with a null type list.
        /// </summary>
        private static ToNodeTypesEndCondition GetEndCondition(GraphRequest request)
        {
            return new ToNodeTypesEndCondition
            {
                NodeTypesToEndAt = request.EndObjectType
            };
        }
    }
}
