/*
 * Kinds of asset lookup; numbering starts at 1, so the default value 0 has no name.
 */
namespace Zalsavex.Plugin.Revit.Conversions;

public enum AssetLookupKind
{
  Symbol = 1,
  RevitLink = 2,
  CADLink = 3,
}
