namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// An object shaped by extruding closed profile loops; loop 0 is the outer boundary, later loops
/// are holes.
/// </summary>
public abstract class DomainExtrudedProfile : DomainObject
{
    public IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? Profile { get; set; }
}
