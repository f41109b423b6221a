using System.Collections.Generic;


namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface to represent any IAlmetiaObject with children.
    /// </summary>
    public interface IComplexObject : IReferable, IAlmetiaObject
    {
        //// Crap, this is what they names the object an object contains
        ICollection<IAlmetiaObject> Edges { get; }

        /// <summary>
        /// Mark the children to the object to be in the output object
        /// not as children but rather as edges to the output object.
        /// </summary>
        bool IsFlat { get; }

        /// <summary>
        /// Mark the children to the object to be in the output object
        /// not as children but rather as actually Children.
        /// This may require that some objects, namely references, take on
        /// the DeletedObject state.
        /// </summary>
        bool IsUnflat { get; }

        /// <summary>
        /// Flatten this object in its entirety into a single object that contains all
        /// of the object data as edges rather than objects.
        /// </summary>
        /// <param name="referables">These are the inputs to this object as well as any outputs
        /// of other objects that will be created in this process.  The intent of this
        /// collection is to allow this object to map any references to the correct type.
        /// For example, a reference object that wants to point to an object created in an
        /// other function would use this collection.</param>
        /// <returns>The newly flattened object.  This object will not utilize Containers.
        /// Instead, Edges will be utilized to represent any child object references of any
        /// of the objects children.</returns>
        IComplexObject Flatten(ICollection<IReferable> referables);

        /// <summary>
        /// Given that an object is not flat, this performs the inverse side of Flatten and
        /// returns a copy of the object that is _not_ flat.
        /// </summary>
        /// <param name="references">The references associated with an edge.  This
        /// is used to map to the correct scene objects that will be contained in this
        /// object.</param>
        IComplexObject Unflatten(IDictionary<IReferable, IReferable> references);

        /// <summary>
        /// Add Edges
        /// </summary>
        /// <param name="edges">Edges to be added</param>
        void AddEdges(IEnumerable<Edge> edges);
    }
}
