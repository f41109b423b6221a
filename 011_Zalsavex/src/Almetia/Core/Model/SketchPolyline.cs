using System;

namespace Almetia.Core.Model
{
    /// <summary>
    /// A polyline sketch stored as a PolyLine2, identified by ObjectId.
    /// </summary>
    public sealed class SketchPolyline : SketchObject<Geometry2.PolyLine2>, IKnownAlmetiaObject
    {
        public Guid ObjectId { get; set; }

        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // Only the ids are remapped; geometry, points and styles are shared with the source.
            var copy = (SketchPolyline)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ParentObjectId = mapper.MapId(ParentObjectId);
            return copy;
        }
    }
}
