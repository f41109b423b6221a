/*
 * Display settings for angles: the unit, its notation and the precision.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainModelAngleUnitGroup
{
    public DomainModelAngleUnit Unit { get; set; }

    public DomainModelUnitNotation Notation { get; set; }

    public uint Precision { get; set; }
}
