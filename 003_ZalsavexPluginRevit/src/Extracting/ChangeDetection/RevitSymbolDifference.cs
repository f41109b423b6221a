/*
 * Pairs a family symbol node with the differences in its component instances and geometry. Empty
 * is true only when both are empty, whatever the symbol's own state.
 */
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection
{
  public sealed class RevitSymbolDifference
  {
    public RevitFamilySymbolNode FamilySymbolNode { get; }

    public Difference<RevitInstanceNodeBase> Components { get; } = new();

    public Difference<RevitElementNode> Geometry { get; } = new();

    public bool Empty => Components.Empty && Geometry.Empty;

    public RevitSymbolDifference(RevitFamilySymbolNode familySymbolNode)
    {
      FamilySymbolNode = familySymbolNode;
    }
  }
}
