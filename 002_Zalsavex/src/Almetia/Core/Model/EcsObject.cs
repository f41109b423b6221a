/*
 * A known object whose payload is a JSON document, with an optional parent.
 */
using Almetia.Core.Model.BriefcaseObjects;
using System.Text.Json;

namespace Almetia.Core.Model;

public sealed class EcsObject : AlmetiaObjectBase, IKnownAlmetiaObject, IReferable, IChildObject
{
    public Guid ObjectId { get; set; }

    public JsonDocument Contents { get; set; } = null!;
    public Guid? ParentObjectId { get; set; }

    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (EcsObject)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        // A null parent stays null and any other parent is mapped; Contents stays shared with the
        // original, since MemberwiseClone does not copy it.
        copy.ParentObjectId = ParentObjectId is { } parentId ? mapper.MapId(parentId) : null;
        return copy;
    }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);

    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
}
