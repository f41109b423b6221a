/*
 * Accepts a wall for native export only if it is a basic, vertical, unsketched wall with a
 * location curve. It must also have no curtain grid, no top or bottom attachment, no cutting
 * solids, only exportable openings and no non-vertical wall joined at either end. TrySelect
 * returns the wall itself as the selection, and IsSupportedWall exposes the same test elsewhere.
 * The && chain runs each Revit query only after the earlier ones pass, and the location curve
 * matched there is reused for the join check.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

internal sealed class NativeWallGeometryRule : NativeGeometryRule
{
    internal static bool IsSupportedWall(Element element)
    {
        return IsCandidate(element);
    }

    protected override bool TrySelect(Element element, out Element selected)
    {
        selected = element;
        return IsCandidate(element);
    }

    protected override void LogMissingType(ILogger logger, Element element)
    {
        logger.LogWarning("Wall {ElementId} has no extracted wall type. The wall publishes as a mesh.",
            element.Id.ToLong());
    }

    private static bool IsCandidate(Element element)
    {
        return element is Wall wall &&
            wall.WallType?.Kind == WallKind.Basic &&
            wall.CurtainGrid == null &&
            wall.Location is LocationCurve locationCurve &&
            wall.SketchId == ElementId.InvalidElementId &&
            wall.CrossSection == WallCrossSection.Vertical &&
            !IsAttached(wall) &&
            !HasUnsupportedInsert(wall) &&
            !HasCuttingSolids(wall) &&
            !IsJoinedToNonVerticalWall(locationCurve, wall.Id);
    }

    private static bool IsAttached(Wall wall)
    {
        return IsFlagSet(wall, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED) ||
            IsFlagSet(wall, BuiltInParameter.WALL_TOP_IS_ATTACHED);
    }

    private static bool IsFlagSet(Wall wall, BuiltInParameter builtInParameter)
    {
        var parameter = wall.get_Parameter(builtInParameter);
        // A missing or valueless parameter counts as not attached.
        return parameter != null && parameter.HasValue && parameter.AsInteger() == 1;
    }

    private static bool HasUnsupportedInsert(Wall wall)
    {
        foreach (var id in wall.FindInserts(true, false, false, false))
        {
            // Every insert, including rectangular openings, must be an Opening accepted by
            // RevitWallOpeningExporter.CanExport; any other element rejects the wall.
            if (wall.Document.GetElement(id) is not Opening opening || !RevitWallOpeningExporter.CanExport(opening, wall))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasCuttingSolids(Wall wall)
    {
        var cuttingSolids = SolidSolidCutUtils.GetCuttingSolids(wall);
        // A null result is treated the same as no cutting solids.
        return cuttingSolids != null && cuttingSolids.Count > 0;
    }

    private static bool IsJoinedToNonVerticalWall(LocationCurve locationCurve, ElementId wallId)
    {
        // Indices 0 and 1 are the start and end of the location curve; an end without join data is
        // skipped.
        for (var index = 0; index <= 1; index++)
        {
            var joinedElements = locationCurve.get_ElementsAtJoin(index);

            if (joinedElements == null)
            {
                continue;
            }

            foreach (Element joinedElement in joinedElements)
            {
                // The wall can appear in its own join list and is ignored there.
                if (joinedElement.Id == wallId)
                {
                    continue;
                }

                // Joined elements that are not walls never block export.
                if (joinedElement is Wall joinedWall && joinedWall.CrossSection != WallCrossSection.Vertical)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
