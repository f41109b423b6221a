/*
 * Points at a known object by ObjectId only; it equals and hashes like that object, so it can
 * serve as the lookup key for the full object during unflattening.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class AlmetiaReference : AlmetiaObjectBase, IReference, IKnownAlmetiaObject
{
    public AlmetiaReference()
    {
    }

    public AlmetiaReference(Guid targetAlmetiaObjectId)
    {
        ObjectId = targetAlmetiaObjectId;
    }

    /// <summary>
    /// Takes only the target's ObjectId and no other state.
    /// </summary>
    public AlmetiaReference(IKnownAlmetiaObject targetKnownAlmetiaObject) : this(targetKnownAlmetiaObject.ObjectId)
    {
    }

    public Guid ObjectId { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    /// <summary>
    /// The copy points at the mapped id, so copied references follow the copied targets.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (AlmetiaReference)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        return copy;
    }
}
