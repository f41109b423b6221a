using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Derives extra element IDs that must be treated as modified on top of the raw element-level changes in a
/// given session, before comparison against the downrev snapshot.
/// </summary>
internal static class ModifiedElementsSessionExpander
{
    /// <summary>
    /// Returns <paramref name="modifiedIds"/> extended with derived IDs that must be treated as
    /// modified on top of the raw element-level changes in the session.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every symbol node reachable from <paramref name="documentNode"/> whose <see cref="FamilySymbol"/> id
    /// is already in the set gets its own element ID added. Nested symbols are walked after their parent,
    /// so additions made for a parent are seen by its children.
    /// </para>
    /// <para>
    /// The caller is responsible for looking up these extended IDs in the downrev dictionaries so that the
    /// corresponding downrev DirectoryNodes are included in the extraction.
    /// </para>
    /// </remarks>
    public static ImmutableHashSet<ElementId> ExpandFamilySymbolIds(
        RevitMainDocumentNode documentNode,
        ImmutableHashSet<ElementId> modifiedIds)
    {
        // Nothing is modified, so no symbol can match; the same set is returned unchanged.
        if (modifiedIds.IsEmpty)
        {
            return modifiedIds;
        }

        var builder = modifiedIds.ToBuilder();

        WalkSymbols(documentNode, builder);

        return builder.ToImmutable();
    }

    /// <summary>
    /// Depth-first walk. A symbol's id is added before its children are visited, so a child can
    /// match an id that its parent added during the same walk.
    /// </summary>
    private static void WalkSymbols(ISymbolContainerNode container, ImmutableHashSet<ElementId>.Builder result)
    {
        foreach (var symbol in container.Symbols.Values)
        {
            if (result.Contains(symbol.FamilySymbol.Id))
            {
                result.Add(symbol.ElementId);
            }

            WalkSymbols(symbol, result);
        }
    }
}
