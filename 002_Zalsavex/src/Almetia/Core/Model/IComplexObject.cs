/*
 * An object with edges that switches between flat and unflat forms. Flatten takes a collection of
 * referables, Unflatten takes a reference mapping, and each returns an IComplexObject.
 */
using System.Collections.Generic;

namespace Almetia.Core.Model
{
    public interface IComplexObject : IReferable
    {
        bool IsFlat { get; }
        bool IsUnflat { get; }
        ICollection<IAlmetiaObject> Edges { get; }
        IComplexObject Flatten(ICollection<IReferable> referables);
        IComplexObject Unflatten(IDictionary<IReferable, IReferable> references);
        void AddEdges(IEnumerable<Edge> edges);
    }
}
