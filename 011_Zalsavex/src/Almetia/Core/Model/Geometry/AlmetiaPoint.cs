/*
 * A point with its own ObjectId, compared and hashed through the shared AlmetiaObject helpers.
 */
using System;
using Almetia.Core.Serialization;

namespace Almetia.Core.Model.Geometry
{
    public sealed class AlmetiaPoint : Point,
        IKnownAlmetiaObject
    {
        /// <inheritdoc cref="IObjectBase.ObjectId"/>
        public Guid ObjectId { get; set; }

        /// <inheritdoc cref="IKnownAlmetiaObject.AlmetiaObjectEquals"/>
        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        /// <inheritdoc cref="IKnownAlmetiaObject.GetAlmetiaObjectHashCode"/>
        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        /// <summary>
        /// Ignores the template. The clone keeps every other field of the point, and only its own
        /// id and its container id go through the mapper.
        /// </summary>
        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var copy = (AlmetiaPoint)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
