/*
 * Shared implementation of the container graph operations. It works only on
 * ContainedAlmetiaObjects and the container's ObjectId. AddEdges builds that list from edges,
 * IsUnflat inspects it, and Flatten and Unflatten rebuild it by sending each member through
 * ComplexObjectFlatten or ComplexObjectUnflatten.
 */
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model.Geometry;

namespace Almetia.Core.Model.Assets
{
    public static class ContainerExtensions
    {
        public static ICollection<IAlmetiaObject> Edges(this IContainer container) =>
            container.ContainedAlmetiaObjects;

        /// <summary>
        /// Null contents count as flat. Otherwise, a single member that is an IReferable reporting
        /// IsReferable makes the container unflat.
        /// </summary>
        public static bool IsUnflat(this IContainer container) =>
            container.ContainedAlmetiaObjects is not null &&
            container.ContainedAlmetiaObjects.Any(x => x is IReferable referable &&
                                                                referable.IsReferable());

        /// <summary>
        /// Any previous contents are discarded. Example: the edges (C Contains A), (C Contains B)
        /// and (X Contains D) on container C give two references, to A and B.
        /// </summary>
        public static void AddEdges(this IContainer container, IEnumerable<Edge> edges) =>
            container.ContainedAlmetiaObjects = edges
                .Where(e => e.EdgeType is EdgeType.Contains &&
                            e.OutObjectId == container.ObjectId)
                .Select(e => new AlmetiaReference(e.InObjectId))
                .ToList<IAlmetiaObject>();

        public static IComplexObject Flatten(this IContainer container,
            ICollection<IReferable> referables)
        {
            var flattenedAlmetiaObject = new List<IAlmetiaObject>();
            // ContainedAlmetiaObjects must not be null here, because foreach over a null list
            // throws. Each member keeps its position in the rebuilt list.
            foreach (var almetiaObject in container.ContainedAlmetiaObjects)
            {
                IAlmetiaObject ao = almetiaObject;
                container.ComplexObjectFlatten(ref ao, referables);
                flattenedAlmetiaObject.Add(ao);
            }

            container.ContainedAlmetiaObjects = flattenedAlmetiaObject.ToList();
            return container;
        }

        public static IComplexObject Unflatten(this IContainer container,
            IDictionary<IReferable, IReferable> references)
        {
            var unflattenedAlmetiaObjects = new List<IAlmetiaObject>();
            foreach (var almetiaObject in container.ContainedAlmetiaObjects)
            {
                IAlmetiaObject ao = almetiaObject;
                container.ComplexObjectUnflatten(ref ao, references);
                // Members that the helper turns into null are dropped, so the list can shrink
                // while the rest keep their order.
                if (ao is not null)
                {
                    unflattenedAlmetiaObjects.Add(ao);
                }
            }

            container.ContainedAlmetiaObjects = unflattenedAlmetiaObjects.ToList();
            return container;
        }
    }
}
