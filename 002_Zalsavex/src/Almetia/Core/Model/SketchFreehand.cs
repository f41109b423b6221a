/*
 * A freehand sketch whose geometry is a Nurbs2 curve. It compares by ObjectId, and Copy maps the
 * object and parent ids while sharing geometry, points and styles with the original.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model;

public sealed class SketchFreehand : SketchObject<Nurbs2>, IKnownAlmetiaObject
{
    public Guid ObjectId { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (SketchFreehand)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
