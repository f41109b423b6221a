/*
 * Holds the result of a document diff as separate Difference collections for links, CAD links,
 * symbols, element types, instances and elements, plus a flag for changes to the document itself.
 * Link entries are RevitDocumentDifference objects themselves, so a diff forms a tree that mirrors
 * the link tree. Symbol and CAD link entries carry their own nested Difference collections.
 */
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

public sealed class RevitDocumentDifference
{
    /// <summary>
    /// Set only through MarkHostDocumentChanged and never cleared. It lets Empty report false for
    /// changes such as unit settings or orientation, which touch no child collection.
    /// </summary>
    private bool hostDocumentChanged;

    public RevitDocumentNodeBase DocumentNode { get; set; }
    /// <summary>
    /// Ignores DocumentNode and LinkOwners, so a single entry in any collection, or the host flag,
    /// makes it false.
    /// </summary>
    public bool Empty => !hostDocumentChanged && Links.Empty && CADLinks.Empty && Symbols.Empty && ElementTypes.Empty && Instances.Empty && Elements.Empty;

    public Difference<RevitDocumentDifference> Links { get; } = new();
    public Difference<RevitCADLinkDifference> CADLinks { get; } = new();
    public Difference<RevitSymbolDifference> Symbols { get; } = new();
    public Difference<RevitElementTypeNode> ElementTypes { get; } = new();
    public Difference<RevitInstanceNodeBase> Instances { get; } = new();
    public Difference<RevitElementNode> Elements { get; } = new();
    public LinkDocumentOwners LinkOwners { get; set; } = LinkDocumentOwners.Empty;

    public RevitDocumentDifference(RevitDocumentNodeBase documentNode)
    {
        DocumentNode = documentNode;
    }

    public void MarkHostDocumentChanged()
    {
        hostDocumentChanged = true;
    }
}

public sealed class RevitSymbolDifference
{
    public RevitFamilySymbolNode FamilySymbolNode { get; }

    public Difference<RevitInstanceNodeBase> Components { get; } = new();
    public Difference<RevitElementNode> Geometry { get; } = new();
    /// <summary>
    /// Looks only at Components and Geometry, not at whether the symbol itself is listed in a
    /// Modified or Created collection.
    /// </summary>
    public bool Empty => Components.Empty && Geometry.Empty;

    public RevitSymbolDifference(RevitFamilySymbolNode familySymbolNode)
    {
        FamilySymbolNode = familySymbolNode;
    }
}

public sealed class RevitCADLinkDifference
{
    public RevitCADLinkTypeNode CADLinkTypeNode { get; }
    /// <summary>
    /// Depends only on Geometry, so a CAD link listed as modified can still report Empty as true.
    /// </summary>
    public bool Empty => Geometry.Empty;

    public Difference<RevitElementNode> Geometry { get; } = new();

    public RevitCADLinkDifference(RevitCADLinkTypeNode cadLinkTypeNode)
    {
        CADLinkTypeNode = cadLinkTypeNode;
    }
}
