/*
 * A sheet symbol that can sit in a container and be copied with remapped ids. Equality and hashing
 * go through the shared Almetia object helpers.
 */
using System;

namespace Almetia.Core.Model
{
    /// <summary>
    /// A symbol on a sheet that points at exactly one view through ViewReference.
    /// </summary>
    public sealed class ViewAnnotationSymbol : AViewReferrerObject, IContainedObject
    {
        public Guid? ContainerId { get; set; }

        public ContainedProperties ContainedProperties { get; set; }

        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // The clone is shallow, so ContainedProperties and every other reference-typed member
            // stay shared with the source; only the two ids are remapped.
            var copy = (ViewAnnotationSymbol)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
