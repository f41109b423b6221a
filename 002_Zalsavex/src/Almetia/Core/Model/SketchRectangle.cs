/*
 * A rectangle sketch stored as a PolyLine2, with Length and Width kept alongside; equality is by
 * ObjectId.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class SketchRectangle : SketchObject<Geometry2.PolyLine2>, IKnownAlmetiaObject
{
    public Guid ObjectId { get; set; }

    public double Length { get; set; }
    public double Width { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    /// <summary>
    /// Length and Width are copied as values, the ids are mapped, and the reference fields stay
    /// shared with the original.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (SketchRectangle)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
