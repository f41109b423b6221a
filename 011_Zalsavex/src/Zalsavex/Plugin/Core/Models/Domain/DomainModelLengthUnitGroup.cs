/*
 * Display settings for lengths: unit, notation and display precision.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainModelLengthUnitGroup
{
    public DomainUnit Unit { get; set; }

    public DomainModelUnitNotation Notation { get; set; }

    public uint Precision { get; set; }
}
