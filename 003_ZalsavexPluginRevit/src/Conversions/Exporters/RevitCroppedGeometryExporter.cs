/*
 * Clips Revit geometry against the six planes of a section box and collects what remains, either
 * as meshes grouped by material id or as bound lines. BuildSectionBoxPlanes turns the box into
 * inward-facing planes, and the cropping routines take that plane list; a point counts as inside
 * when its signed distance to each plane is not negative. Solids are cut with Revit's half-space
 * boolean and then meshed face by face. Raw meshes are clipped triangle by triangle and
 * fan-triangulated, and geometry instances are walked recursively with their transforms composed
 * along the way. Curves are gathered from a geometry tree first; lines are then clipped by
 * parameter, and other curves are tessellated into segments that are clipped the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

/// <summary>
/// Crops exported Revit geometry against active section-box planes.
/// </summary>
internal static class RevitCroppedGeometryExporter
{
    /// <summary>
    /// Starting capacity of the two clip buffers: clipping a triangle against a plane adds at most
    /// one vertex, so after six planes a triangle has at most 3 + 6 = 9 vertices.
    /// </summary>
    private const int MaxClippedPolygonVertices = 9;

    /// <summary>
    /// The planes through the world min corner face +BasisX, +BasisY and +BasisZ, and the planes
    /// through the world max corner face the negated axes, so every normal points into the box.
    /// Example: identity basis, origin 0, Min (0,0,0), Max (10,10,10) gives x=0 facing +X and x=10
    /// facing -X; the point (5,5,5) is 5 from both, so it is inside. This relies on Min being no
    /// greater than Max along each axis.
    /// </summary>
    public static IReadOnlyList<Plane> BuildSectionBoxPlanes(RevitSectionBoxInfo sectionBox)
    {
        // Min and Max are given in the box's own frame, so they are mapped through the origin and
        // the basis vectors to get world points.
        XYZ minWorld = sectionBox.Origin +
            sectionBox.BasisX * sectionBox.Min.X +
            sectionBox.BasisY * sectionBox.Min.Y +
            sectionBox.BasisZ * sectionBox.Min.Z;
        XYZ maxWorld = sectionBox.Origin +
            sectionBox.BasisX * sectionBox.Max.X +
            sectionBox.BasisY * sectionBox.Max.Y +
            sectionBox.BasisZ * sectionBox.Max.Z;

        return new List<Plane>
        {
            Plane.CreateByNormalAndOrigin(sectionBox.BasisX, minWorld),
            Plane.CreateByNormalAndOrigin(-sectionBox.BasisX, maxWorld),
            Plane.CreateByNormalAndOrigin(sectionBox.BasisY, minWorld),
            Plane.CreateByNormalAndOrigin(-sectionBox.BasisY, maxWorld),
            Plane.CreateByNormalAndOrigin(sectionBox.BasisZ, minWorld),
            Plane.CreateByNormalAndOrigin(-sectionBox.BasisZ, maxWorld)
        };
    }

    /// <summary>
    /// Yields the eight corners in the box's local frame without applying its Transform, with X
    /// changing fastest, then Y, then Z.
    /// </summary>
    public static IEnumerable<XYZ> EnumerateBoundingBoxLocalCorners(BoundingBoxXYZ boundingBox)
    {
        XYZ min = boundingBox.Min;
        XYZ max = boundingBox.Max;

        yield return new XYZ(min.X, min.Y, min.Z);
        yield return new XYZ(max.X, min.Y, min.Z);
        yield return new XYZ(min.X, max.Y, min.Z);
        yield return new XYZ(max.X, max.Y, min.Z);
        yield return new XYZ(min.X, min.Y, max.Z);
        yield return new XYZ(max.X, min.Y, max.Z);
        yield return new XYZ(min.X, max.Y, max.Z);
        yield return new XYZ(max.X, max.Y, max.Z);
    }

    public static IEnumerable<XYZ> EnumerateBoundingBoxWorldCorners(BoundingBoxXYZ boundingBox)
    {
        // A null transform is treated as identity, so the local corners come back unchanged.
        Transform boxTransform = boundingBox.Transform ?? Transform.Identity;
        foreach (XYZ corner in EnumerateBoundingBoxLocalCorners(boundingBox))
        {
            yield return boxTransform.OfPoint(corner);
        }
    }

    /// <summary>
    /// An empty sequence returns Min at double.MaxValue and Max at double.MinValue, so Min is
    /// greater than Max; callers must treat that as no bounds.
    /// </summary>
    public static (XYZ Min, XYZ Max) ComputeAxisAlignedBounds(IEnumerable<XYZ> points)
    {
        XYZ min = new(double.MaxValue, double.MaxValue, double.MaxValue);
        XYZ max = new(double.MinValue, double.MinValue, double.MinValue);

        foreach (XYZ point in points)
        {
            min = new XYZ(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
            max = new XYZ(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
        }

        return (min, max);
    }

    /// <summary>
    /// Returns null in these cases: the input solid is null, has no faces or has no positive
    /// volume; any half-space cut throws; or the final result has no faces. An empty plane list
    /// returns the input solid unchanged.
    /// </summary>
    public static Solid CutSolidBySectionBox(Solid solid, IReadOnlyList<Plane> sectionPlanes)
    {
        if (solid == null || solid.Faces.IsEmpty || solid.Volume <= 0)
        {
            return null;
        }

        Solid cropped = solid;
        foreach (Plane plane in sectionPlanes)
        {
            // Checked before each cut so the loop stops as soon as an earlier cut has emptied the
            // solid, rather than cutting an empty result again.
            if (cropped == null || cropped.Faces.IsEmpty || cropped.Volume <= 0)
            {
                return null;
            }

            try
            {
                // CutWithHalfSpace keeps the part on the side the plane normal points to, which is
                // inside the box because the normals face inward.
                cropped = BooleanOperationsUtils.CutWithHalfSpace(cropped, plane);
            }
            catch
            {
                return null;
            }
        }

        if (cropped == null || cropped.Faces.IsEmpty)
        {
            return null;
        }

        return cropped;
    }

    /// <summary>
    /// Uses a tolerance of 1e-9, so points just outside a plane still count as inside. An empty
    /// plane list returns true.
    /// </summary>
    public static bool IsPointInsideSectionBox(XYZ point, IReadOnlyList<Plane> sectionPlanes)
    {
        foreach (Plane plane in sectionPlanes)
        {
            if (SignedDistanceTo(plane, point) < -1e-9)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The result is positive on the side the normal points to. It is a true distance only when the
    /// normal has unit length.
    /// </summary>
    public static double SignedDistanceTo(Plane plane, XYZ point)
    {
        return plane.Normal.DotProduct(point - plane.Origin);
    }

    /// <summary>
    /// This is a conservative test. Bounds are Inside only if all eight corners pass every plane,
    /// and Outside only if all corners lie beyond one single plane. Everything else is Cut,
    /// including bounds that miss the box only diagonally across two planes.
    /// </summary>
    public static AxisAlignedBoundsSectionClassification ClassifyAxisAlignedBoundsAgainstSectionBox(
        XYZ worldMin,
        XYZ worldMax,
        IReadOnlyList<Plane> sectionPlanes)
    {
        XYZ[] corners =
        {
            new(worldMin.X, worldMin.Y, worldMin.Z),
            new(worldMin.X, worldMin.Y, worldMax.Z),
            new(worldMin.X, worldMax.Y, worldMin.Z),
            new(worldMin.X, worldMax.Y, worldMax.Z),
            new(worldMax.X, worldMin.Y, worldMin.Z),
            new(worldMax.X, worldMin.Y, worldMax.Z),
            new(worldMax.X, worldMax.Y, worldMin.Z),
            new(worldMax.X, worldMax.Y, worldMax.Z)
        };

        bool allCornersInsideEveryPlane = true;
        foreach (XYZ corner in corners)
        {
            if (!IsPointInsideSectionBox(corner, sectionPlanes))
            {
                allCornersInsideEveryPlane = false;
                break;
            }
        }

        if (allCornersInsideEveryPlane)
        {
            return AxisAlignedBoundsSectionClassification.Inside;
        }

        // The outside test uses a tighter 1e-10 band, so a corner lying on a plane stops that
        // plane from proving the bounds are outside.
        double epsilon = 1e-10;
        foreach (Plane plane in sectionPlanes)
        {
            bool allCornersOutsidePlane = true;
            foreach (XYZ corner in corners)
            {
                if (SignedDistanceTo(plane, corner) >= -epsilon)
                {
                    allCornersOutsidePlane = false;
                    break;
                }
            }

            if (allCornersOutsidePlane)
            {
                return AxisAlignedBoundsSectionClassification.Outside;
            }
        }

        return AxisAlignedBoundsSectionClassification.Cut;
    }

    /// <summary>
    /// Walks symbol geometry and composes each instance's transform onto the parent transform.
    /// </summary>
    public static void CollectCroppedMeshes(
        GeometryElement geometry,
        Transform transform,
        IReadOnlyList<Plane> sectionPlanes,
        UnitSettings units,
        double meshQuality,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        CollectCroppedMeshes(geometry, transform, sectionPlanes, units, meshQuality, meshesByMaterial, false);
    }

    /// <summary>
    /// Walks instance geometry, which already carries each instance's placement, so only the outer
    /// transform is applied.
    /// </summary>
    public static void CollectCroppedInstanceMeshes(
        GeometryElement geometry,
        Transform transform,
        IReadOnlyList<Plane> sectionPlanes,
        UnitSettings units,
        double meshQuality,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        CollectCroppedMeshes(geometry, transform, sectionPlanes, units, meshQuality, meshesByMaterial, true);
    }

    /// <summary>
    /// Handles three kinds of object: a Solid is transformed and then cut, a Mesh is clipped with
    /// the transform applied to each vertex, and a GeometryInstance is walked recursively. Any
    /// other kind of object, such as a curve, is ignored.
    /// </summary>
    private static void CollectCroppedMeshes(
        GeometryElement geometry,
        Transform transform,
        IReadOnlyList<Plane> sectionPlanes,
        UnitSettings units,
        double meshQuality,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        bool useInstanceGeometry)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is Solid solidObject)
            {
                // The solid is moved into the frame of the section planes before cutting, because
                // the planes and the solid must share one frame.
                Solid transformedSolid = SolidUtils.CreateTransformed(solidObject, transform);
                // The fallback is taken from the uncut solid. Any cropped face without a material
                // id is then grouped under the first material found before the cut.
                ElementId fallbackMaterialId = GetFallbackMaterialId(transformedSolid);
                Solid croppedSolid = CutSolidBySectionBox(transformedSolid, sectionPlanes);
                AddSolidMeshes(croppedSolid, fallbackMaterialId, units, meshQuality, meshesByMaterial);
                continue;
            }

            if (geometryObject is Mesh meshObject)
            {
                // Meshes are already triangulated, so only the unit scale is passed and
                // meshQuality is not used.
                AddClippedMesh(meshObject, transform, sectionPlanes, units.ToAlmetiaScale, meshesByMaterial);
                continue;
            }

            if (geometryObject is not GeometryInstance geometryInstance)
            {
                continue;
            }

            // The parent transform is applied after the instance's own transform, so nested
            // geometry ends up in the outer frame. Instance geometry already carries the instance's
            // own transform, so only the parent transform is applied to it.
            Transform instanceTransform = useInstanceGeometry
                ? transform
                : transform.Multiply(geometryInstance.Transform);
            GeometryElement instanceGeometry = useInstanceGeometry
                ? geometryInstance.GetInstanceGeometry()
                : geometryInstance.GetSymbolGeometry();

            if (instanceGeometry != null)
            {
                CollectCroppedMeshes(
                    instanceGeometry,
                    instanceTransform,
                    sectionPlanes,
                    units,
                    meshQuality,
                    meshesByMaterial,
                    useInstanceGeometry);
            }
        }
    }

    /// <summary>
    /// Geometry is taken in this order: the symbol from GetRealSymbolId, then the instance's
    /// Symbol.Id, then the instance itself. The geometry is placed with toWorld times the
    /// instance's total transform. The returned value is always the GetRealSymbolId result, even
    /// when that id did not resolve to a FamilySymbol.
    /// </summary>
    public static ElementId CollectCroppedFamilyInstanceMesh(
        FamilyInstance familyInstance,
        Transform toWorld,
        IReadOnlyList<Plane> sectionPlanes,
        Autodesk.Revit.DB.Options geometryOptions,
        UnitSettings units,
        double meshQuality,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        ElementId familySymbolId = familyInstance.GetRealSymbolId(geometryOptions, null);
        ElementId lookupFamilySymbolId = familyInstance.Symbol.Id;

        if (familyInstance.Document.GetElement(familySymbolId) is not FamilySymbol familySymbol)
        {
            familySymbol = familyInstance.Document.GetElement(lookupFamilySymbolId) as FamilySymbol;
        }

        // The symbol geometry is collected through the symbol-geometry variant, with nested
        // instances placed by their own transforms.
        GeometryElement geometry = familySymbol?.get_Geometry(geometryOptions) ??
            familyInstance.get_Geometry(geometryOptions);
        if (geometry != null)
        {
            Transform transform = toWorld.Multiply(familyInstance.GetTotalTransform());
            CollectCroppedMeshes(geometry, transform, sectionPlanes, units, meshQuality, meshesByMaterial);
        }

        return familySymbolId;
    }

    /// <summary>
    /// Gathers curves depth-first with an explicit stack, skipping any object hidden in
    /// publishingView. If the whole element is hidden, the result is empty. Instance geometry is
    /// already placed, so no transform is applied. Because the stack reverses the order, curves are
    /// not returned in source order.
    /// </summary>
    public static List<Curve> ExtractAllCurves(GeometryElement geometryElement, Document document, View publishingView)
    {
        List<Curve> curves = new();
        if (geometryElement == null || document == null)
        {
            return curves;
        }

        if (geometryElement.IsHidden(document, publishingView))
        {
            return curves;
        }

        Stack<GeometryObject> stack = new();
        foreach (GeometryObject geometryObject in geometryElement)
        {
            if (geometryObject != null)
            {
                stack.Push(geometryObject);
            }
        }

        while (stack.Count > 0)
        {
            GeometryObject geometryObject = stack.Pop();
            if (geometryObject == null || geometryObject.IsHidden(document, publishingView))
            {
                continue;
            }

            if (geometryObject is Curve curveObject)
            {
                curves.Add(curveObject);
                continue;
            }

            if (geometryObject is not GeometryInstance geometryInstance)
            {
                continue;
            }

            GeometryElement instanceGeometry = geometryInstance.GetInstanceGeometry();
            if (instanceGeometry == null)
            {
                continue;
            }

            foreach (GeometryObject instanceObject in instanceGeometry)
            {
                if (instanceObject != null)
                {
                    stack.Push(instanceObject);
                }
            }
        }

        return curves;
    }

    /// <summary>
    /// Lines are clipped directly. Any other curve is tessellated, and each segment is clipped on
    /// its own, so an arc may come back as several separate lines. A null sequence gives an empty
    /// list.
    /// </summary>
    public static List<Curve> CropCurvesToSectionBox(
        IEnumerable<Curve> curves,
        IReadOnlyList<Plane> sectionPlanes,
        double shortCurveTolerance)
    {
        List<Curve> clippedCurves = new();
        if (curves == null)
        {
            return clippedCurves;
        }

        foreach (Curve curve in curves)
        {
            if (curve is Line line)
            {
                Line clippedLine = ClipLineToSectionBox(line, sectionPlanes, shortCurveTolerance);
                if (clippedLine != null)
                {
                    clippedCurves.Add(clippedLine);
                }

                continue;
            }

            clippedCurves.AddRange(ClipTessellatedCurveToSectionBox(curve, sectionPlanes, shortCurveTolerance));
        }

        return clippedCurves;
    }

    /// <summary>
    /// Each face is meshed on its own through GeometryExporter.Export, and faces that yield no
    /// triangles are dropped. A face with no material id is grouped under the fallback id.
    /// </summary>
    private static void AddSolidMeshes(
        Solid solid,
        ElementId fallbackMaterialId,
        UnitSettings units,
        double meshQuality,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        if (solid == null)
        {
            return;
        }

        foreach (Face face in solid.Faces)
        {
            MeshGeometry meshGeometry = GeometryExporter.Export(face, units.ToAlmetiaScale, meshQuality);
            if (meshGeometry == null || meshGeometry.Faces.Count == 0)
            {
                continue;
            }

            ElementId materialId = face.MaterialElementId != ElementId.InvalidElementId
                ? face.MaterialElementId
                : fallbackMaterialId;

            // The list for a material id is created the first time that id appears, so later
            // meshes append to the shared dictionary.
            if (!meshesByMaterial.TryGetValue(materialId, out List<MeshGeometry> materialMeshes))
            {
                materialMeshes = new List<MeshGeometry>();
                meshesByMaterial[materialId] = materialMeshes;
            }

            materialMeshes.Add(meshGeometry);
        }
    }

    /// <summary>
    /// Every surviving piece of every triangle goes into one MeshGeometry under the mesh's own
    /// material id. Nothing is added when every triangle is clipped away.
    /// </summary>
    private static void AddClippedMesh(
        Mesh revitMesh,
        Transform transform,
        IReadOnlyList<Plane> sectionPlanes,
        double scale,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        MeshGeometry clippedMesh = new();
        // The two buffers are reused for every triangle. The clipper swaps between them, so the
        // returned polygon may be either list, and it must be used before the next triangle clears
        // them.
        List<XYZ> input = new(MaxClippedPolygonVertices);
        List<XYZ> scratch = new(MaxClippedPolygonVertices);

        for (int triangleIndex = 0; triangleIndex < revitMesh.NumTriangles; triangleIndex++)
        {
            MeshTriangle triangle = revitMesh.get_Triangle(triangleIndex);
            if (triangle == null)
            {
                continue;
            }

            input.Clear();
            input.Add(transform.OfPoint(triangle.get_Vertex(0)));
            input.Add(transform.OfPoint(triangle.get_Vertex(1)));
            input.Add(transform.OfPoint(triangle.get_Vertex(2)));

            // A result with fewer than three vertices is a point or an edge lying on a plane, and
            // it adds no area.
            List<XYZ> clippedPolygon = ClipTriangleBySectionPlanes(input, sectionPlanes, scratch);
            if (clippedPolygon.Count >= 3)
            {
                AppendFanTriangulatedPolygon(clippedPolygon, scale, clippedMesh);
            }
        }

        if (clippedMesh.Faces.Count == 0)
        {
            return;
        }

        if (!meshesByMaterial.TryGetValue(revitMesh.MaterialElementId, out List<MeshGeometry> materialMeshes))
        {
            materialMeshes = new List<MeshGeometry>();
            meshesByMaterial[revitMesh.MaterialElementId] = materialMeshes;
        }

        materialMeshes.Add(clippedMesh);
    }

    /// <summary>
    /// Clips the polygon against each plane in turn, feeding one plane's output into the next. It
    /// returns early with an empty list once a plane removes everything.
    /// </summary>
    private static List<XYZ> ClipTriangleBySectionPlanes(
        List<XYZ> input,
        IReadOnlyList<Plane> sectionPlanes,
        List<XYZ> scratch)
    {
        List<XYZ> current = input;
        List<XYZ> output = scratch;

        foreach (Plane plane in sectionPlanes)
        {
            // After each plane the two buffers swap roles, so the last output becomes the next
            // input and the old input is reused for output.
            output.Clear();
            ClipPolygonAgainstHalfSpace(current, plane, output);
            if (output.Count == 0)
            {
                return output;
            }

            (current, output) = (output, current);
        }

        return current;
    }

    /// <summary>
    /// Edges are walked from the last vertex to the first, so the closing edge is handled too. A
    /// crossing point is emitted only when an edge goes strictly from one side to the other.
    /// Vertices inside or within epsilon of the plane are kept as they are. Example: previous
    /// distance 2 and current distance -1 give t = 2/3, the point where the distance is 0.
    /// </summary>
    private static void ClipPolygonAgainstHalfSpace(List<XYZ> input, Plane plane, List<XYZ> output)
    {
        if (input.Count == 0)
        {
            return;
        }

        double epsilon = 1e-10;
        XYZ previous = input[input.Count - 1];
        double previousDistance = SignedDistanceTo(plane, previous);
        int previousSide = ClassifySignedDistance(previousDistance, epsilon);

        for (int i = 0; i < input.Count; i++)
        {
            XYZ current = input[i];
            double currentDistance = SignedDistanceTo(plane, current);
            int currentSide = ClassifySignedDistance(currentDistance, epsilon);

            // The product is negative only when both ends lie strictly on opposite sides beyond
            // epsilon, so the denominator can never be zero here.
            if (previousSide * currentSide < 0)
            {
                double denominator = previousDistance - currentDistance;
                double t = previousDistance / denominator;
                output.Add(previous + (current - previous) * t);
            }

            if (currentSide >= 0)
            {
                output.Add(current);
            }

            previous = current;
            previousDistance = currentDistance;
            previousSide = currentSide;
        }
    }

    /// <summary>
    /// Sorts a distance into 1 (inside), -1 (outside) or 0 (within epsilon of the plane).
    /// </summary>
    private static int ClassifySignedDistance(double distance, double epsilon)
    {
        if (distance > epsilon)
        {
            return 1;
        }

        if (distance < -epsilon)
        {
            return -1;
        }

        return 0;
    }

    /// <summary>
    /// Vertices are stored as flat x, y, z values, so the next vertex index is Count / 3. Each face
    /// is written as a count of 3 followed by three indices. Fanning from the first vertex is valid
    /// for the convex polygons that clipping produces. Example: a pentagon gives triangles (0,1,2),
    /// (0,2,3) and (0,3,4), each offset by baseVertex. Scaling happens only here, after clipping.
    /// </summary>
    private static void AppendFanTriangulatedPolygon(List<XYZ> polygon, double scale, MeshGeometry target)
    {
        int baseVertex = target.Vertices.Count / 3;

        for (int i = 0; i < polygon.Count; i++)
        {
            XYZ point = polygon[i];
            target.Vertices.Add(point.X * scale);
            target.Vertices.Add(point.Y * scale);
            target.Vertices.Add(point.Z * scale);
        }

        for (int i = 1; i < polygon.Count - 1; i++)
        {
            target.Faces.Add(3);
            target.Faces.Add(baseVertex);
            target.Faces.Add(baseVertex + i);
            target.Faces.Add(baseVertex + i + 1);
        }
    }

    /// <summary>
    /// Returns the material of the first face that has one, or InvalidElementId when no face does.
    /// </summary>
    private static ElementId GetFallbackMaterialId(Solid solid)
    {
        foreach (Face face in solid.Faces)
        {
            if (face.MaterialElementId != ElementId.InvalidElementId)
            {
                return face.MaterialElementId;
            }
        }

        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// This is a lazy iterator. It skips segments no longer than the tolerance and any segment that
    /// Line.CreateBound rejects.
    /// </summary>
    private static IEnumerable<Curve> ClipTessellatedCurveToSectionBox(
        Curve curve,
        IReadOnlyList<Plane> sectionPlanes,
        double shortCurveTolerance)
    {
        IList<XYZ> tessellated = curve.Tessellate();
        if (tessellated == null || tessellated.Count < 2)
        {
            yield break;
        }

        for (int pointIndex = 0; pointIndex < tessellated.Count - 1; pointIndex++)
        {
            XYZ start = tessellated[pointIndex];
            XYZ end = tessellated[pointIndex + 1];
            if (start.DistanceTo(end) <= shortCurveTolerance)
            {
                continue;
            }

            Line segment;
            try
            {
                segment = Line.CreateBound(start, end);
            }
            catch
            {
                continue;
            }

            Line clipped = ClipLineToSectionBox(segment, sectionPlanes, shortCurveTolerance);
            if (clipped != null)
            {
                yield return clipped;
            }
        }
    }

    /// <summary>
    /// Clips the line by its parameter t from start to end. Each plane gives the t where the
    /// distance reaches -epsilon. An entering edge (distance rising) raises t0, and a leaving edge
    /// lowers t1. Example: distances -2 at start and 6 at end give t ≈ 0.25, so t0 becomes 0.25.
    /// Unbound lines return null.
    /// </summary>
    private static Line ClipLineToSectionBox(
        Line line,
        IReadOnlyList<Plane> sectionPlanes,
        double shortCurveTolerance)
    {
        if (!line.IsBound)
        {
            return null;
        }

        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        XYZ direction = end - start;
        double epsilon = 1e-10;
        double t0 = 0.0;
        double t1 = 1.0;

        foreach (Plane plane in sectionPlanes)
        {
            double distanceStart = SignedDistanceTo(plane, start);
            double distanceEnd = SignedDistanceTo(plane, end);

            // This check runs before the parallel skip, so a line parallel to a plane and outside
            // it is still rejected.
            if (distanceStart < -epsilon && distanceEnd < -epsilon)
            {
                return null;
            }

            double denominator = distanceEnd - distanceStart;
            // The line is parallel to the plane and was not rejected above, so this plane does not
            // limit the line.
            if (Math.Abs(denominator) < epsilon)
            {
                continue;
            }

            double t = (-epsilon - distanceStart) / denominator;
            if (denominator > 0.0)
            {
                t0 = Math.Max(t0, t);
            }
            else
            {
                t1 = Math.Min(t1, t);
            }

            if (t0 > t1)
            {
                return null;
            }
        }

        // The values are clamped to the original segment before the endpoints are built from them.
        t0 = Math.Max(0.0, Math.Min(1.0, t0));
        t1 = Math.Max(0.0, Math.Min(1.0, t1));
        if (t1 - t0 <= epsilon)
        {
            return null;
        }

        XYZ clippedStart = start + direction * t0;
        XYZ clippedEnd = start + direction * t1;
        // Lines no longer than the tolerance are dropped, which matches the tessellated-curve
        // path.
        if (clippedStart.DistanceTo(clippedEnd) <= shortCurveTolerance)
        {
            return null;
        }

        // If Revit rejects the clipped endpoints, the segment is dropped instead of the exception
        // being passed on.
        try
        {
            return Line.CreateBound(clippedStart, clippedEnd);
        }
        catch (ArgumentsInconsistentException)
        {
            return null;
        }
    }
}
