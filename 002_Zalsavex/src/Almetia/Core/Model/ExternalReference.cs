/*
 * Points at an object held elsewhere by ExternalId and ExternalIdType; unflattening leaves it in
 * place, and flattening turns external full objects into one.
 */
using Almetia.Core.Model.BriefcaseObjects;

namespace Almetia.Core.Model;

public sealed class ExternalReference : AlmetiaObjectBase, IReference, IExternalObject
{
    public ExternalReference()
    {
    }

    public ExternalReference(string externalId, ExternalIdType externalIdType)
    {
        ExternalId = externalId;
        ExternalIdType = externalIdType;
    }

    public string ExternalId { get; set; } = null!;

    public ExternalIdType ExternalIdType { get; set; }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
}
