/*
 * Finds the link instance in a host document that stands for a link nested inside one of its
 * linked documents, and gathers such copies recursively. Find combines the containing placement's
 * transform with the nested instance's transform. It keeps host instances whose type is a nested
 * link with the containing type as parent and whose placement matches within tolerance. If more
 * than one matches, SelectCopy breaks the tie. GetAll passes each copy it finds back into
 * CollectCopies, down to a fixed depth.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.Helpers;

/// <summary>
/// Maps the child link instances that Revit copied into each host link document. Host copies preserve
/// the nested link's local placement relative to its host, so this relationship can be recovered even
/// when several separately authored nested file types come from the same file path.
/// </summary>
public static class NestedLinkHostCopies
{
    /// <summary>
    /// Links nested deeper than 16 levels are silently left out of the result of GetAll.
    /// </summary>
    const int MaxNestingDepth = 16;
    /// <summary>
    /// Applied separately to the origin and to each basis vector through XYZ.IsAlmostEqualTo.
    /// </summary>
    const double PlacementTolerance = 1e-6;

    public static RevitLinkInstance? Find(
        RevitLinkInstance containingPlacement,
        RevitLinkInstance nestedInstance)
    {
        // The nested instance's type is looked up in the instance's own document, the linked one.
        // A non-link type yields null.
        if (nestedInstance.Document.GetElement(nestedInstance.GetTypeId()) is not RevitLinkType nestedType)
        {
            return null;
        }

        // The containing placement is applied first, so this is the nested link's placement in
        // host coordinates, which a host copy's total transform must match.
        var worldTransform = containingPlacement.GetTotalTransform()
            .Multiply(nestedInstance.GetTotalTransform());
        var containingTypeId = containingPlacement.GetTypeId();
        var candidates = new FilteredElementCollector(containingPlacement.Document)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Where(copy => IsCopyOf(copy, containingTypeId, worldTransform))
            .ToList();

        // No match returns null and one match returns that copy, without looking at file keys or
        // names.
        return candidates.Count <= 1
            ? candidates.FirstOrDefault()
            : SelectCopy(candidates, nestedType, nestedInstance);
    }

    /// <summary>
    /// Returns all host copies of <paramref name="placement"/> recursively through nested links. Used by
    /// crop cutting to include placements placed through a nested link. The result excludes
    /// <paramref name="placement"/> itself.
    /// </summary>
    public static IEnumerable<RevitLinkInstance> GetAll(RevitLinkInstance placement)
    {
        var copies = new List<RevitLinkInstance>();
        CollectCopies(placement, copies, depth: 0);
        return copies;
    }

    static void CollectCopies(RevitLinkInstance placement, List<RevitLinkInstance> copies, int depth)
    {
        if (depth >= MaxNestingDepth)
        {
            return;
        }

        var linkDocument = placement.GetLinkDocument();
        if (linkDocument is null)
        {
            return;
        }

        var linkInstances = new FilteredElementCollector(linkDocument)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>();
        foreach (var linkInstance in linkInstances)
        {
            var copy = Find(placement, linkInstance);
            if (copy is null) continue;

            copies.Add(copy);
            // Each copy lives in the host document, so recursing on it searches the copy's own
            // link document and appends deeper copies depth-first after their parent.
            CollectCopies(copy, copies, depth + 1);
        }
    }

    static RevitLinkInstance? SelectCopy(
        List<RevitLinkInstance> candidates,
        RevitLinkType nestedType,
        RevitLinkInstance nestedInstance)
    {
        // Tie-break order: candidates with the same file key, otherwise the same type name
        // ignoring case, otherwise the first candidate. A null key skips straight to the name
        // check.
        var fileKey = RevitLinkedDocumentKey.Create(nestedType);
        var sameFile = fileKey is null
            ? new List<RevitLinkInstance>()
            : candidates.Where(copy => fileKey == RevitLinkedDocumentKey.Create(GetLinkType(copy))).ToList();
        var sameType = sameFile.Count > 0
            ? sameFile
            : candidates.Where(copy =>
                  string.Equals(GetLinkType(copy)?.Name, nestedType.Name, StringComparison.OrdinalIgnoreCase))
              .ToList();
        if (sameType.Count == 0) return candidates[0];

        // Within that set, a copy named "X : A" is preferred for a nested instance named "A".
        // Otherwise the first one is used.
        var instanceNameSuffix = " : " + nestedInstance.Name;
        return sameType.FirstOrDefault(copy =>
                   copy.Name.EndsWith(instanceNameSuffix, StringComparison.OrdinalIgnoreCase))
               ?? sameType[0];
    }

    static RevitLinkType? GetLinkType(RevitLinkInstance instance) =>
        instance.Document.GetElement(instance.GetTypeId()) as RevitLinkType;

    static bool IsCopyOf(RevitLinkInstance candidate, ElementId containingTypeId, Transform worldTransform)
    {
        var candidateType = GetLinkType(candidate);
        // A candidate needs all four checks: a resolvable link type, nested, parented by the
        // containing type, and the same placement.
        return candidateType is not null
               && candidateType.IsNestedLink
               && candidateType.GetParentId() == containingTypeId
               && IsSamePlacement(candidate.GetTotalTransform(), worldTransform);
    }

    static bool IsSamePlacement(Transform first, Transform second) =>
        first.Origin.IsAlmostEqualTo(second.Origin, PlacementTolerance)
        && first.BasisX.IsAlmostEqualTo(second.BasisX, PlacementTolerance)
        && first.BasisY.IsAlmostEqualTo(second.BasisY, PlacementTolerance)
        && first.BasisZ.IsAlmostEqualTo(second.BasisZ, PlacementTolerance);
}
