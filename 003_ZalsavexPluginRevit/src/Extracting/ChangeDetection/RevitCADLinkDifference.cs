/*
 * Holds a CAD link type node together with its geometry changes. Empty depends only on that
 * geometry difference, not on whether the node itself changed.
 */
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection
{
  public sealed class RevitCADLinkDifference
  {
    public RevitCADLinkTypeNode CADLinkTypeNode { get; }

    public Difference<RevitElementNode> Geometry { get; } = new();

    public bool Empty => Geometry.Empty;

    public RevitCADLinkDifference(RevitCADLinkTypeNode cadLinkTypeNode)
    {
      CADLinkTypeNode = cadLinkTypeNode;
    }
  }
}
