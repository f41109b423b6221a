using System;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Serialization;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Polyline with its own ObjectId, copied the same way as AlmetiaPoint.
    /// </summary>
    public sealed class AlmetiaPolyLine : PolyLine,
        IKnownAlmetiaObject
    {
        /// <inheritdoc cref="IObjectBase.ObjectId"/>
        public Guid ObjectId { get; set; }

        /// <inheritdoc cref="IKnownAlmetiaObject.AlmetiaObjectEquals"/>
        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        /// <inheritdoc cref="IKnownAlmetiaObject.GetAlmetiaObjectHashCode"/>
        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // The copy is shallow, so the Points array is shared with the original; replace the
            // array rather than editing it in place.
            var copy = (AlmetiaPolyLine)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
