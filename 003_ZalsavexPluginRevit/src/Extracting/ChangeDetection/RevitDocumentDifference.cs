using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection
{
  public sealed class RevitDocumentDifference
  {
    /// <summary>
    /// Can only be set, never cleared; it keeps Empty false even when every collection is empty.
    /// </summary>
    private bool hostDocumentChanged;

    public RevitDocumentNodeBase DocumentNode { get; set; }

    public Difference<RevitDocumentDifference> Links { get; } = new();

    public Difference<RevitCADLinkDifference> CADLinks { get; } = new();

    public Difference<RevitSymbolDifference> Symbols { get; } = new();

    public Difference<RevitElementTypeNode> ElementTypes { get; } = new();

    public Difference<RevitInstanceNodeBase> Instances { get; } = new();

    public Difference<RevitElementNode> Elements { get; } = new();

    /// <summary>
    /// Used by the differ to decide whether a link counts as modified.
    /// </summary>
    public bool Empty => !hostDocumentChanged
        && Links.Empty
        && CADLinks.Empty
        && Symbols.Empty
        && ElementTypes.Empty
        && Instances.Empty
        && Elements.Empty;

    public LinkDocumentOwners LinkOwners { get; set; } = LinkDocumentOwners.Empty;

    public RevitDocumentDifference(RevitDocumentNodeBase documentNode)
    {
      DocumentNode = documentNode;
    }

    /// <summary>
    /// Records that the host document itself changed in content that this diff
    /// does not enumerate (e.g. Zalsavex 2 document-level parameter changes). That
    /// change invalidates the model's topology fingerprint, and — unlike
    /// instances or elements — nothing downstream scans the host document for
    /// it, so it must be carried explicitly or a snapshot-fed pre-upload would
    /// pick a fingerprint blob the server rejects.
    /// </summary>
    public void MarkHostDocumentChanged() => hostDocumentChanged = true;
  }
}
