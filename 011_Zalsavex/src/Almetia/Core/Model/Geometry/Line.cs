using System;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Shared base for both lines: a segment from Start to End in Unit.
    /// </summary>
    public abstract class Line : AAlmetiaObjectBase,
        IContainedObject
    {
        public Point Start { get; set; }

        public Point End { get; set; }

        /// <inheritdoc cref="Almetia.Core.Model.Geometry.Point.Unit"/>
        public Unit Unit { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainerId"/>
        public Guid? ContainerId { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainedProperties"/>
        public ContainedProperties ContainedProperties { get; set; }
    }
}
