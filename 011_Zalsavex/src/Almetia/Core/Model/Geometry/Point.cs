using System;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// A 3D point. A plain Point has no identity of its own and travels inline with the object
    /// that holds it; AlmetiaPoint and ExternalPoint add an identity.
    /// </summary>
    public class Point : AAlmetiaObjectBase,
        IContainedObject
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        /// <summary>
        /// Length unit of X, Y and Z.
        /// </summary>
        public Unit Unit { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainerId"/>
        public Guid? ContainerId { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainedProperties"/>
        public ContainedProperties ContainedProperties { get; set; }
    }
}
