/*
 * Records a deleted object known by an external id and id type, with an optional parent; equality
 * and hashing follow the external-id rules.
 */
namespace Almetia.Core.Model;

public sealed class ExternalDeletedObject : AlmetiaObjectBase, IDeletedObject, IExternalObject
{
    public string ExternalId { get; set; } = null!;
    public ExternalIdType ExternalIdType { get; set; }
    public Guid? ParentObjectId { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);

    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
}
