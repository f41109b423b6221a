/*
 * Three numbered lookup kinds, starting at one: symbol, Revit link and CAD link.
 */
namespace Zalsavex.Plugin.Revit.Conversions;

public enum AssetLookupKind
{
    Symbol = 1,
    RevitLink = 2,
    CADLink = 3,
}
