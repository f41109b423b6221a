using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Geometry;

/// <summary>
/// A sketch plane: its origin, its in-plane X and Y axes and its normal.
/// </summary>
public class DomainWorkplane
{
    public DomainPoint3D Origin { get; set; }

    public DomainPoint3D XAxis { get; set; }

    public DomainPoint3D YAxis { get; set; }

    public DomainPoint3D Normal { get; set; }
}
