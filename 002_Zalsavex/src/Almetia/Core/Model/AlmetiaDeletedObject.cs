/*
 * Records a deleted object by its ObjectId, optional parent and type code; like other known
 * objects, it equals any known object with the same ObjectId.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class AlmetiaDeletedObject : AlmetiaObjectBase, IDeletedObject, IKnownAlmetiaObject
{
    public uint? DeletedAlmetiaObjectType { get; set; }
    public Guid ObjectId { get; set; }
    public Guid? ParentObjectId { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
}
