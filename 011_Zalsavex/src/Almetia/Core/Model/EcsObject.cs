/*
 * Stores a contained object whose contents are an opaque JSON document. Copy remaps only its own
 * id and its container id.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Model
{
    public sealed class EcsObject : AAlmetiaObjectBase, IContainedObject, IKnownAlmetiaObject
    {
        public Guid ObjectId { get; set; }
        public JsonDocument Contents { get; set; }

        public Guid? ContainerId { get; set; }
        public ContainedProperties ContainedProperties { get; set; }

        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // The clone is shallow, so the copy shares the same Contents document.
            EcsObject result = (EcsObject)MemberwiseClone();
            result.ObjectId = mapper.MapId(ObjectId);
            result.ContainerId = mapper.MapId(ContainerId);
            return result;
        }

        public override bool Equals(object obj)
        {
            return this.AlmetiaObjectEquals(obj);
        }

        public override int GetHashCode()
        {
            return this.AlmetiaObjectGetHashCode();
        }
    }
}
