/*
 * Abstract base for objects that hold other objects. The contents live in ContainedAlmetiaObjects,
 * which starts as an empty list. The graph operations (edges, flatness, adding edges, flattening
 * and unflattening) are virtual and forward to ContainerExtensions, which read and replace that
 * list, so a subclass can extend one and still call base. Equality and hashing go through the
 * shared AlmetiaObject helpers. Copy is left to each concrete subclass.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model.Assets
{
    public abstract class AContainer : AAlmetiaObjectBase,
        IContainer,
        IComplexObject,
        IReferable,
        IArtifactableObject,
        IKnownAlmetiaObject,
        IMappedRepresentableObject,
        IDisplayable
    {
        /// <summary>
        /// The subclasses here build the copy with MemberwiseClone and map ObjectId through the
        /// mapper. Most also take Name and ObjectId from a template of their own type when one is
        /// given.
        /// </summary>
        public abstract IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null);

        /// <summary>
        /// These are pointers to the objects that are served with a container by its assetId.
        /// </summary>
        public IList<IAlmetiaObject> ContainedAlmetiaObjects { get; set; } = new List<IAlmetiaObject>();

        /// <inheritdoc cref="IContainer.Name"/>
        public string Name { get; set; }

        /// <summary>
        /// Objects who are in contained with this container
        /// Can include both assets and asset instances.
        /// </summary>
        public IList<Guid> ContainedInstanceAssetIds { get; set; }

        /// <inheritdoc cref="IKnownAlmetiaObject.AlmetiaObjectEquals"/>
        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        /// <inheritdoc cref="IKnownAlmetiaObject.GetAlmetiaObjectHashCode"/>
        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        #region IKnownObject Properties

        /// <inheritdoc cref="IObjectBase.ObjectId"/>
        public Guid ObjectId { get; set; }

        #endregion IKnownObject Properties

        #region IArtifactableObject Properties

        public Artifact BoundingBox { get; set; }

        #endregion IArtifactableObject Properties

        #region IMappedRepresentableObject Properties

        /// <inheritdoc cref="IMappedRepresentableObject.MappedRepresentations"/>
        public IRepresentation[] MappedRepresentations { get; set; }

        /// <inheritdoc cref="IMappedRepresentableObject.Thumbnail"/>
        public IRepresentation Thumbnail { get; set; }

        #endregion IMappedRepresentableObject Properties

        #region Implementation of IComplexObject

        /// <summary>
        /// Flat is the negation of IsUnflat, so overriding IsUnflat changes both.
        /// </summary>
        public virtual bool IsFlat => !IsUnflat;

        public virtual bool IsUnflat => ContainerExtensions.IsUnflat(this);

        /// <summary>
        /// Returns the ContainedAlmetiaObjects list itself, not a copy, so a caller that modifies
        /// the result modifies the container.
        /// </summary>
        public virtual ICollection<IAlmetiaObject> Edges => ContainerExtensions.Edges(this);

        /// <summary>
        /// Replaces ContainedAlmetiaObjects with references built from the Contains edges that
        /// start at this container.
        /// </summary>
        public virtual void AddEdges(IEnumerable<Edge> edges) =>
            ContainerExtensions.AddEdges(this, edges);

        public virtual IComplexObject Flatten(ICollection<IReferable> referables) =>
            ContainerExtensions.Flatten(this, referables);

        public virtual IComplexObject Unflatten(IDictionary<IReferable, IReferable> references) =>
            ContainerExtensions.Unflatten(this, references);

        #endregion Implementation of IComplexObject
    }
}
