using System;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Mesh with its own ObjectId, copied the same way as AlmetiaPoint.
    /// </summary>
    public sealed class AlmetiaMesh : Mesh,
        IKnownAlmetiaObject
    {
        public Guid ObjectId { get; set; }

        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // Shallow copy: vertex, face and colour lists are shared with the original.
            var copy = (AlmetiaMesh)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
