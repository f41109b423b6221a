/*
 * Produces reference planes for floors, ceilings and roofs from their planar faces. The faces are
 * collected from the element's cached geometry, descending into geometry instances, and solids are
 * optionally cut by a section box first. The faces are then sorted by a rounded normal-and-origin
 * signature, so ids and names follow geometry rather than traversal order. Any other element type,
 * or a host with no planar faces, yields null.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Revit.Models;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal static class RevitPlanarHostReferenceExporter
{
    private const int PlaneFormat = 100;

    public static DomainReferenceGeometry? Export(Element element, GeometryElementCache cache, UnitSettings units, RevitSectionBoxInfo? sectionBoxInfo = null)
    {
        element.ThrowIfNull("element");
        cache.ThrowIfNull("cache");

        // This is true only when the element is neither a CeilingAndFloor nor a RoofBase.
        if (element is not CeilingAndFloor and not RoofBase)
        {
            return null;
        }

        var scale = units.ToAlmetiaScale;
        var planarFaces = CollectPlanarFaces(element, cache, sectionBoxInfo, scale);
        if (planarFaces.Count == 0)
        {
            return null;
        }

        var entries = new List<DomainReferenceGeometryEntry>(planarFaces.Count);
        uint id = 1;
        // The sort runs on the normal components first and then on the origin. OrderBy is stable,
        // so faces with identical signatures keep their collection order. Such faces are not
        // merged and each one gets its own id.
        foreach (var (planarFace, _) in planarFaces.OrderBy(item => item.Signature.RoundedNormalX)
            .ThenBy(item => item.Signature.RoundedNormalY)
            .ThenBy(item => item.Signature.RoundedNormalZ)
            .ThenBy(item => item.Signature.RoundedOriginX)
            .ThenBy(item => item.Signature.RoundedOriginY)
            .ThenBy(item => item.Signature.RoundedOriginZ))
        {
            // Ids start at 1 in sorted order, and the name is derived from the face normal
            // together with this id.
            var currentId = id++;
            var name = RevitReferenceGeometryHelpers.NameByVerticalNormal(planarFace.FaceNormal, currentId);
            entries.Add(RevitReferenceGeometryHelpers.CreatePlaneEntry(currentId, name, PlaneFormat, planarFace, scale));
        }

        return new DomainReferenceGeometry
        {
            Entries = entries
        };
    }

    /// <summary>
    /// Each face is paired with its signature, which is computed at collection time using the same
    /// scale as the export.
    /// </summary>
    private static List<(PlanarFace Face, (int RoundedNormalX, int RoundedNormalY, int RoundedNormalZ, long RoundedOriginX, long RoundedOriginY, long RoundedOriginZ) Signature)> CollectPlanarFaces(Element element, GeometryElementCache cache, RevitSectionBoxInfo? sectionBoxInfo, double scale)
    {
        var faces = new List<(PlanarFace Face, (int RoundedNormalX, int RoundedNormalY, int RoundedNormalZ, long RoundedOriginX, long RoundedOriginY, long RoundedOriginZ) Signature)>();
        var geometry = cache.GeometryElement(element);
        if (geometry is null)
        {
            return faces;
        }

        // The section planes are built once per element and then shared by every solid.
        var sectionPlanes = sectionBoxInfo is null
            ? null
            : RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo);

        // An explicit stack stands in for recursion over nested instances. The pop order is
        // irrelevant because the result is sorted afterwards.
        var stack = new Stack<GeometryObject>();
        foreach (var geometryObject in geometry)
        {
            stack.Push(geometryObject);
        }

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            switch (current)
            {
                case Solid solid:
                    AddPlanarFacesFromSolid(faces, solid, sectionPlanes, scale);
                    break;

                // A loose planar face is added as is, without any section box cut.
                case PlanarFace planarFace:
                    faces.Add((planarFace, RevitReferenceGeometryHelpers.GetFaceSignature(planarFace, scale)));
                    break;

                case GeometryInstance instance:
                    var instanceGeometry = instance.GetInstanceGeometry();
                    if (instanceGeometry is null)
                    {
                        // Inside the switch, continue moves on to the next stack item, which has
                        // the same effect as break here.
                        continue;
                    }

                    foreach (var geometryObject in instanceGeometry)
                    {
                        stack.Push(geometryObject);
                    }

                    break;
            }
        }

        return faces;
    }

    private static void AddPlanarFacesFromSolid(List<(PlanarFace Face, (int RoundedNormalX, int RoundedNormalY, int RoundedNormalZ, long RoundedOriginX, long RoundedOriginY, long RoundedOriginZ) Signature)> faces, Solid solid, IReadOnlyList<Plane>? sectionPlanes, double scale)
    {
        if (solid.Faces.IsEmpty)
        {
            return;
        }

        var exportedSolid = solid;
        // Only solids with positive volume are cut. If the cut returns null, the original uncut
        // solid is used instead.
        if (sectionPlanes is not null && solid.Volume > 0)
        {
            exportedSolid = RevitCroppedGeometryExporter.CutSolidBySectionBox(solid, sectionPlanes) ?? solid;
        }

        // The cut solid may have no faces left, for example when it lies wholly outside the box.
        if (exportedSolid.Faces.IsEmpty)
        {
            return;
        }

        foreach (var face in exportedSolid.Faces)
        {
            // Curved faces are skipped, and only planar faces contribute planes.
            if (face is PlanarFace planarFace)
            {
                faces.Add((planarFace, RevitReferenceGeometryHelpers.GetFaceSignature(planarFace, scale)));
            }
        }
    }
}
