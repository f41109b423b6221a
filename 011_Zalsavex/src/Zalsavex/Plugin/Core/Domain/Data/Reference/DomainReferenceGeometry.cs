namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// The planes and cylinders of an object that other objects can be placed against or dimensioned
/// to, one entry per reference.
/// </summary>
public class DomainReferenceGeometry
{
    public IReadOnlyList<DomainReferenceGeometryEntry>? Entries { get; set; }
}
