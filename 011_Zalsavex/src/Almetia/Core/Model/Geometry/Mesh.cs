using System;
using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Shared base for both meshes. Vertices holds x, y, z triples in Unit; Faces holds vertex
    /// indices.
    /// </summary>
    public abstract class Mesh : AAlmetiaObjectBase,
        IContainedObject,
        IPropertyBlobRepresentableObject
    {
        public List<double> Vertices { get; set; }

        public List<int> Faces { get; set; }

        public List<int> Colors { get; set; }

        public List<double> TextureCoords { get; set; }

        /// <inheritdoc cref="Almetia.Core.Model.Geometry.Point.Unit"/>
        public Unit Unit { get; set; }

        public BaseColor BaseColor { get; set; }

        /// <summary>
        /// From 0 (transparent) to 1 (opaque); null when not set.
        /// </summary>
        public double? Opacity { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainerId"/>
        public Guid? ContainerId { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainedProperties"/>
        public ContainedProperties ContainedProperties { get; set; }

        public IRepresentation[] PropertyBlobRepresentations { get; set; }
    }
}
