/*
 * Turns a Revit wall into named reference planes (start, end, center, side faces, top, bottom and
 * extra faces) for the domain model. Export skips curtain walls and walls without a location
 * curve, then picks one of two paths. The semantic path builds planes only from the location
 * curve, the wall width and the level-based elevations. The geometry path is used when the wall's
 * largest solid has more than six planar faces or a non-vertical cross section: it matches solid
 * faces to ids 4 to 7 by score, sets ids 1 to 3 from the curve, and adds the other faces from id
 * 100 unless they lie on a semantic plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Core.Domain.Data.Reference;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

/// <summary>
/// Ids 1 to 7 are fixed semantic slots and extra faces start at 100, so the two ranges never
/// collide.
/// </summary>
internal static class RevitWallReferenceExporter
{
    /// <summary>
    /// Priority for the fixed semantic planes; extra faces get the lower ExtraFacePriority.
    /// </summary>
    private const int SemanticPriority = 100;
    private const int ExtraFacePriority = 50;
    /// <summary>
    /// Two planes count as the same when their normals are within about 8 degrees of each other
    /// (|dot| ≥ 0.99, either sign) and the second origin lies within 0.15 of the first plane, in
    /// unscaled Revit coordinates.
    /// </summary>
    private const double CoplanarNormalDotTolerance = 0.99;
    private const double CoplanarDistanceTolerance = 0.15;

    /// <summary>
    /// Returns null for curtain walls and for walls not driven by a curve. The section box, when
    /// given, affects only the solid used to choose the path and the geometry path itself.
    /// </summary>
    public static DomainReferenceGeometry? Export(
        Wall wall,
        GeometryElementCache cache,
        UnitSettings units,
        RevitSectionBoxInfo? sectionBoxInfo = null)
    {
        wall.ThrowIfNull(nameof(wall));
        cache.ThrowIfNull(nameof(cache));

        if (wall.CurtainGrid is not null || wall.Location is not LocationCurve locationCurve)
        {
            return null;
        }

        var scale = units.ToAlmetiaScale;
        var wallSolid = TryGetWallSolid(wall, cache, sectionBoxInfo);
        // A missing solid sends the wall down the semantic path, so wallSolid is non-null past
        // this point.
        if (!ShouldUseGeometryMode(wall, wallSolid))
        {
            return ExportSemantic(wall, locationCurve, scale);
        }

        return ExportFromGeometry(wall, locationCurve, wallSolid!, scale);
    }

    /// <summary>
    /// Builds planes 1, 2, 6 and 7 for any curve, and planes 3, 4 and 5 only for straight walls.
    /// </summary>
    private static DomainReferenceGeometry ExportSemantic(Wall wall, LocationCurve locationCurve, double scale)
    {
        var curve = locationCurve.Curve;
        var (midCurve, startTangent, endTangent, tangent) = RevitReferenceGeometryHelpers.GetCurveFrame(curve);
        var orientation = wall.Orientation;
        // orientation is used below only when the side axis built from the tangent has zero
        // length.
        if (orientation.IsZeroLength())
        {
            orientation = RevitReferenceGeometryHelpers.BuildHorizontalSideAxis(tangent);
        }

        // Dropping Z keeps the fallback side direction horizontal.
        orientation = new XYZ(orientation.X, orientation.Y, 0).Normalize();
        var side = RevitReferenceGeometryHelpers.BuildHorizontalSideAxis(tangent);
        side = side.IsZeroLength() ? orientation : side;
        var leftDir = side;
        var rightDir = leftDir.Negate();
        var wallWidth = wall.Width;
        var bottomZ = GetBottomElevation(wall);
        var topZ = GetTopElevation(wall, bottomZ);
        var start = curve.GetEndPoint(0);
        var end = curve.GetEndPoint(1);

        // The start normal points back along the start tangent and the end normal forward along
        // the end tangent, so both point out of the wall ends; top and bottom sit over the curve's
        // midpoint.
        var entries = new List<DomainReferenceGeometryEntry>
        {
            CreatePlaneEntry(1, "start", SemanticPriority, new XYZ(start.X, start.Y, bottomZ), startTangent.Negate(), scale),
            CreatePlaneEntry(2, "end", SemanticPriority, new XYZ(end.X, end.Y, bottomZ), endTangent, scale),
            CreatePlaneEntry(6, "top", SemanticPriority, new XYZ(midCurve.X, midCurve.Y, topZ), XYZ.BasisZ, scale),
            CreatePlaneEntry(7, "bottom", SemanticPriority, new XYZ(midCurve.X, midCurve.Y, bottomZ), XYZ.BasisZ.Negate(), scale)
        };

        // Inserting at indexes 2, 3 and 4 keeps the list ordered by id: 1, 2, 3, 4, 5, 6, 7.
        if (curve is Line)
        {
            // This point is offset half the width along leftDir and feeds the "left_face" entry.
            // Example: width 0.8 and leftDir (0,1,0) put it 0.4 from midCurve in Y.
            var rightHalfWallPlane = new XYZ(
                midCurve.X + leftDir.X * (wallWidth * 0.5),
                midCurve.Y + leftDir.Y * (wallWidth * 0.5),
                bottomZ);

            var leftHalfWallPlane = new XYZ(
                midCurve.X + rightDir.X * (wallWidth * 0.5),
                midCurve.Y + rightDir.Y * (wallWidth * 0.5),
                bottomZ);

            entries.Insert(2, CreatePlaneEntry(3, "center", SemanticPriority,
                new XYZ(midCurve.X, midCurve.Y, bottomZ), leftDir, scale));
            entries.Insert(3, CreatePlaneEntry(4, "left_face", SemanticPriority, rightHalfWallPlane, leftDir, scale));
            entries.Insert(4, CreatePlaneEntry(5, "right_face", SemanticPriority, leftHalfWallPlane, rightDir, scale));
        }

        return new DomainReferenceGeometry
        {
            Entries = entries
        };
    }

    /// <summary>
    /// Each planar face either wins a semantic slot 4 to 7 or becomes a candidate extra face; ids 1
    /// to 3 come from the curve whatever the geometry holds.
    /// </summary>
    private static DomainReferenceGeometry ExportFromGeometry(
        Wall wall,
        LocationCurve locationCurve,
        Solid wallSolid,
        double scale)
    {
        var locationCurve2 = locationCurve.Curve;
        var (midCurve, startTangent, endTangent, tangent) = RevitReferenceGeometryHelpers.GetCurveFrame(locationCurve2);

        // orientation feeds leftHorizontal only when the tangent-based side axis has zero length.
        var orientation = new XYZ(wall.Orientation.X, wall.Orientation.Y, 0);
        orientation = orientation.IsZeroLength()
            ? RevitReferenceGeometryHelpers.BuildHorizontalSideAxis(tangent)
            : orientation.Normalize();

        var leftDir = RevitReferenceGeometryHelpers.BuildHorizontalSideAxis(tangent);
        var leftHorizontal = new XYZ(leftDir.X, leftDir.Y, 0);
        leftHorizontal = leftHorizontal.IsZeroLength()
            ? orientation
            : leftHorizontal.Normalize();
        var rightDir = leftHorizontal.Negate();

        var start = locationCurve2.GetEndPoint(0);
        var end = locationCurve2.GetEndPoint(1);
        var bottomZ = GetBottomElevation(wall);
        var topZ = GetTopElevation(wall, bottomZ);
        var width = wall.Width;

        // byId holds the result keyed by id; scoreById and selectedFaceById remember each slot's
        // current winner so a displaced winner can be demoted to an extra face.
        var byId = new Dictionary<uint, DomainReferenceGeometryEntry>();
        var scoreById = new Dictionary<uint, double>();
        var selectedFaceById = new Dictionary<uint, PlanarFace>();
        var orderedFaces = new List<(PlanarFace Face, (int Priority, int Area, int Normal, long X, long Y, long Z) Signature)>();

        foreach (Face face in wallSolid.Faces)
        {
            if (face is PlanarFace planarFace)
            {
                var semanticId = TryClassifySemanticId(planarFace, leftHorizontal, rightDir, midCurve, width, bottomZ, topZ);
                if (semanticId is not null)
                {
                    var (id, score) = semanticId.Value;
                    // A higher score replaces the previous winner, which moves to orderedFaces. On
                    // an equal score the first face stays and the new one falls through to become
                    // a candidate.
                    if (!scoreById.TryGetValue(id, out var previousScore) || score > previousScore)
                    {
                        if (selectedFaceById.TryGetValue(id, out var previousFace))
                        {
                            orderedFaces.Add((previousFace, RevitReferenceGeometryHelpers.GetFaceSignature(previousFace, scale)));
                        }

                        byId[id] = CreatePlaneEntry(id, SemanticName(id), SemanticPriority,
                            RevitReferenceGeometryHelpers.GetFaceCentroid(planarFace), planarFace.FaceNormal, scale);
                        scoreById[id] = score;
                        selectedFaceById[id] = planarFace;
                        continue;
                    }
                }

                // Non-planar faces are ignored; unclassified and losing planar faces become
                // candidate extra faces.
                orderedFaces.Add((planarFace, RevitReferenceGeometryHelpers.GetFaceSignature(planarFace, scale)));
            }
        }

        // Classification never yields ids 1, 2 or 3, so these entries always come from the curve.
        byId[1] = CreatePlaneEntry(1, "start", SemanticPriority, new XYZ(start.X, start.Y, bottomZ), startTangent.Negate(), scale);
        byId[2] = CreatePlaneEntry(2, "end", SemanticPriority, new XYZ(end.X, end.Y, bottomZ), endTangent, scale);
        if (locationCurve2 is Line)
        {
            byId[3] = CreatePlaneEntry(3, "center", SemanticPriority,
                new XYZ(midCurve.X, midCurve.Y, bottomZ), leftHorizontal, scale);
        }

        var isLineWall = locationCurve2 is Line;
        // Side planes are marked as covered only for line walls, so on curved walls unclassified
        // side faces can still appear as extra faces.
        var coveredPlanes = CollectSemanticPlanes(
            start, end, midCurve, topZ, bottomZ, width,
            startTangent, endTangent, leftHorizontal, rightDir, isLineWall);

        // Numbering follows the signature sort rather than the order in which the solid lists its
        // faces. Faces with equal signatures keep that listing order, since OrderBy is stable.
        uint nextId = 100;
        foreach (var (face, _) in orderedFaces
                .OrderBy(item => item.Signature.Priority)
                .ThenBy(item => item.Signature.Area)
                .ThenBy(item => item.Signature.Normal)
                .ThenBy(item => item.Signature.X)
                .ThenBy(item => item.Signature.Y)
                .ThenBy(item => item.Signature.Z))
        {
            var centroid = RevitReferenceGeometryHelpers.GetFaceCentroid(face);
            var normal = face.FaceNormal;
            // Skips faces lying on a start, end, top or bottom plane, or on a side plane for
            // lines. Example: a face at z 10.1 with an upward normal is skipped when the top plane
            // is at 10, since 0.1 ≤ 0.15.
            if (IsCoplanarWithAny(centroid, normal, coveredPlanes))
            {
                continue;
            }

            byId[nextId] = CreatePlaneEntry(nextId, $"face_{nextId}", ExtraFacePriority, face, scale);
            nextId++;
        }

        // Sorting by id puts the semantic planes before the extra faces.
        return new DomainReferenceGeometry
        {
            Entries = [.. byId.Values.OrderBy(entry => entry.Id)]
        };
    }

    /// <summary>
    /// A solid with seven or more planar faces, or any wall whose cross section is not vertical,
    /// uses the geometry path; a six-faced vertical box stays semantic.
    /// </summary>
    private static bool ShouldUseGeometryMode(Wall wall, Solid? solid)
    {
        if (solid is null)
        {
            return false;
        }

        var planarFaceCount = solid.Faces.Cast<Face>().Count(face => face is PlanarFace);
        return planarFaceCount > 6 || wall.CrossSection != WallCrossSection.Vertical;
    }

    /// <summary>
    /// Picks the largest solid with positive volume and at least one face from the cached geometry.
    /// With a section box, that solid is cut before use, so classification sees only the part
    /// inside the box.
    /// </summary>
    private static Solid? TryGetWallSolid(Wall wall, GeometryElementCache cache, RevitSectionBoxInfo? sectionBoxInfo)
    {
        var geometry = cache.GeometryElement(wall);
        if (geometry is null)
        {
            return null;
        }

        Solid? bestSolid = null;
        foreach (var geometryObject in geometry)
        {
            if (geometryObject is not Solid s || s.Volume <= 0 || s.Faces.IsEmpty)
            {
                continue;
            }

            if (bestSolid is null || s.Volume > bestSolid.Volume)
            {
                bestSolid = s;
            }
        }

        if (bestSolid is null)
        {
            return null;
        }

        if (sectionBoxInfo is null)
        {
            return bestSolid;
        }

        var sectionPlanes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo);
        return RevitCroppedGeometryExporter.CutSolidBySectionBox(bestSolid, sectionPlanes);
    }

    /// <summary>
    /// Returns id 6 for top, 7 for bottom, 4 for the left side or 5 for the right side, or null.
    /// The score is the normal's alignment with that axis plus the inverse of the distance to the
    /// expected position, so closeness dominates: a top face exactly at topZ scores about 1 + 1e9,
    /// and one 0.5 below scores 1 + 2 = 3.
    /// </summary>
    private static (uint Id, double Score)? TryClassifySemanticId(
        PlanarFace face,
        XYZ leftDir,
        XYZ rightDir,
        XYZ midCurve,
        double width,
        double bottomZ,
        double topZ)
    {
        var normal = face.FaceNormal;
        var centroid = RevitReferenceGeometryHelpers.GetFaceCentroid(face);
        // This point lies half the width along leftDir from midCurve. Distances to it and to the
        // right-face point are measured horizontally, at the centroid's own height.
        var centerLine = midCurve + leftDir * (width * 0.5);
        var centerDistance = centroid.DistanceTo(new XYZ(centerLine.X, centerLine.Y, centroid.Z));
        var rightFaceLine = midCurve + rightDir * (width * 0.5);
        var rightFaceDistance = centroid.DistanceTo(new XYZ(rightFaceLine.X, rightFaceLine.Y, centroid.Z));
        var topDistance = Math.Abs(centroid.Z - topZ);
        var bottomDistance = Math.Abs(centroid.Z - bottomZ);
        // epsilon keeps the inverse distance finite when a centroid lies exactly at the expected
        // position.
        const double epsilon = 1e-9;

        var topDot = normal.DotProduct(XYZ.BasisZ);
        var bottomDot = normal.DotProduct(XYZ.BasisZ.Negate());
        var leftDot = normal.DotProduct(leftDir);
        var rightDot = normal.DotProduct(rightDir);

        // Checks run in the order top, bottom, left, right, so a face matching several axes takes
        // the first one. The 0.85 threshold accepts normals about 32 degrees off axis.
        if (normal.DotProduct(XYZ.BasisZ) >= 0.85)
        {
            return (6, topDot + 1 / (topDistance + epsilon));
        }

        if (normal.DotProduct(XYZ.BasisZ.Negate()) >= 0.85)
        {
            return (7, bottomDot + 1 / (bottomDistance + epsilon));
        }

        if (normal.DotProduct(leftDir) >= 0.85)
        {
            return (4, leftDot + 1 / (centerDistance + epsilon));
        }

        if (normal.DotProduct(rightDir) >= 0.85)
        {
            return (5, rightDot + 1 / (rightFaceDistance + epsilon));
        }

        // Fallback for faces whose normal leans only slightly up or down, accepted when the
        // centroid lies within 0.05 of the top or bottom elevation.
        if (topDistance <= 0.05 && topDot > 0)
        {
            return (6, topDot + 1 / (topDistance + epsilon));
        }

        if (bottomDistance <= 0.05 && bottomDot > 0)
        {
            return (7, bottomDot + 1 / (bottomDistance + epsilon));
        }

        return null;
    }

    /// <summary>
    /// Mirrors the planes emitted for ids 1 to 7 so that matching extra faces can be suppressed;
    /// side planes are added only when includeSidePlanes is set.
    /// </summary>
    private static List<(XYZ Origin, XYZ Normal)> CollectSemanticPlanes(
        XYZ start,
        XYZ end,
        XYZ midCurve,
        double topZ,
        double bottomZ,
        double width,
        XYZ startTangent,
        XYZ endTangent,
        XYZ leftDir,
        XYZ rightDir,
        bool includeSidePlanes)
    {
        var semanticPlanes = new List<(XYZ Origin, XYZ Normal)>
        {
            (new XYZ(start.X, start.Y, bottomZ), startTangent.Negate()),
            (new XYZ(end.X, end.Y, bottomZ), endTangent),
            (new XYZ(midCurve.X, midCurve.Y, topZ), XYZ.BasisZ),
            (new XYZ(midCurve.X, midCurve.Y, bottomZ), XYZ.BasisZ.Negate())
        };

        if (includeSidePlanes)
        {
            semanticPlanes.Add((new XYZ(midCurve.X, midCurve.Y, bottomZ), leftDir));
            semanticPlanes.Add((new XYZ(
                midCurve.X + leftDir.X * (width * 0.5),
                midCurve.Y + leftDir.Y * (width * 0.5),
                bottomZ), leftDir));
            semanticPlanes.Add((new XYZ(
                midCurve.X + rightDir.X * (width * 0.5),
                midCurve.Y + rightDir.Y * (width * 0.5),
                bottomZ), rightDir));
        }

        return semanticPlanes;
    }

    /// <summary>
    /// Returns true on the first match; an empty list gives false.
    /// </summary>
    private static bool IsCoplanarWithAny(XYZ origin, XYZ normal, IEnumerable<(XYZ Origin, XYZ Normal)> planes)
    {
        foreach (var (planeOrigin, planeNormal) in planes)
        {
            if (IsCoplanar(origin, normal, planeOrigin, planeNormal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Zero-length normals never match. Distance is measured along normalA from originA to originB,
    /// and the absolute dot lets opposite-facing normals match.
    /// </summary>
    private static bool IsCoplanar(XYZ originA, XYZ normalA, XYZ originB, XYZ normalB)
    {
        if (normalA.IsZeroLength() || normalB.IsZeroLength())
        {
            return false;
        }

        normalA = normalA.Normalize();
        normalB = normalB.Normalize();
        return Math.Abs(normalA.DotProduct(normalB)) >= CoplanarNormalDotTolerance
            && Math.Abs((originB - originA).DotProduct(normalA)) <= CoplanarDistanceTolerance;
    }

    /// <summary>
    /// The face overload leaves it to the helper to take the origin and normal from the face.
    /// </summary>
    private static DomainReferenceGeometryEntry CreatePlaneEntry(
        uint id,
        string name,
        int priority,
        PlanarFace face,
        double scale) => RevitReferenceGeometryHelpers.CreatePlaneEntry(id, name, priority, face, scale);

    private static DomainReferenceGeometryEntry CreatePlaneEntry(
        uint id,
        string name,
        int priority,
        XYZ origin,
        XYZ normal,
        double scale) => RevitReferenceGeometryHelpers.CreatePlaneEntry(id, name, priority, origin, normal, scale);

    /// <summary>
    /// Base level elevation plus base offset; a missing level or parameter counts as 0.
    /// </summary>
    private static double GetBottomElevation(Wall wall)
    {
        var baseLevel = wall.Document.GetElement(wall.LevelId) as Level;
        var baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0d;
        return (baseLevel?.ProjectElevation ?? 0d) + baseOffset;
    }

    /// <summary>
    /// Tries, in order: the constraint level plus top offset, then bottomZ plus the unconnected
    /// height, then the bounding box top, then bottomZ itself, which gives a zero-height wall.
    /// </summary>
    private static double GetTopElevation(Wall wall, double bottomZ)
    {
        var top = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        var topConstraint = top?.AsElementId() ?? ElementId.InvalidElementId;
        if (topConstraint != ElementId.InvalidElementId)
        {
            if (wall.Document.GetElement(topConstraint) is Level topLevel)
            {
                var topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0d;
                return topLevel.ProjectElevation + topOffset;
            }
        }

        // Example: bottomZ 3 and an unconnected height of 10 give 13.
        var topHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0d;
        if (topHeight > 0)
        {
            return bottomZ + topHeight;
        }

        var bbox = wall.get_BoundingBox(null);
        return bbox?.Max.Z ?? bottomZ;
    }

    /// <summary>
    /// Ids outside 1 to 7 get the same face_ naming as extra faces.
    /// </summary>
    private static string SemanticName(uint id) => id switch
    {
        1 => "start",
        2 => "end",
        3 => "center",
        4 => "left_face",
        5 => "right_face",
        6 => "top",
        7 => "bottom",
        _ => $"face_{id}"
    };
}
