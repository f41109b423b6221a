/*
 * A sketch holding a Line2; equality is by ObjectId.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class SketchLine : SketchObject<Geometry2.Line2>, IKnownAlmetiaObject
{
    public Guid ObjectId { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

    /// <summary>
    /// Shallow copy with mapped ObjectId and ParentObjectId, while Geometry, UserPoints and Styles
    /// stay shared with the original.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (SketchLine)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
