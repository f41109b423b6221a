/*
 * Enumerates metric then imperial length units, followed by None.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainUnit
{
    Millimeter,
    Centimeter,
    Meter,
    Kilometer,
    Inch,
    Foot,
    Yard,
    Mile,
    None,
}
