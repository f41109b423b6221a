/*
 * Display settings for areas: the unit, its notation and the precision.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainModelAreaUnitGroup
{
    public DomainModelAreaUnit Unit { get; set; }

    public DomainModelUnitNotation Notation { get; set; }

    public uint Precision { get; set; }
}
