/*
 * Abstract base for polylines: an array of points with one unit, plus the optional container id
 * and contained properties that place it inside a container.
 */
using System;
using Almetia.Core.Serialization;

namespace Almetia.Core.Model.Geometry
{
    public abstract class PolyLine : AAlmetiaObjectBase,
        IContainedObject
    {
        /// <inheritdoc cref="Point"/>
        public Point[] Points { get; set; }

        /// <inheritdoc cref="Almetia.Core.Model.Geometry.Point.Unit"/>
        public Unit Unit { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainerId"/>
        public Guid? ContainerId { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainedProperties"/>
        public ContainedProperties ContainedProperties { get; set; }
    }
}
