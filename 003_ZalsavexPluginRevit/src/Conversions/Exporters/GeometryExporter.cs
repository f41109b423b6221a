using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;
using Mesh = Autodesk.Revit.DB.Mesh;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

/// <summary>
///     Exports <see cref="Element"/> geometry into domain mesh objects.
/// </summary>
internal static class GeometryExporter
{
    /// <summary>
    /// Limits are counted in triangles and vertices, not in ints or doubles of the flat arrays.
    /// </summary>
    private const int MaxFacesPerMesh = 3500000;
    private const int MaxVerticesPerMesh = 2500000;

    /// <summary>
    ///     Exports a <see cref="GeometryElement"/> into a List of <see cref="DomainMeshPart"/>s.
    /// </summary>
    /// <param name="geometryElement"><see cref="GeometryElement"/> to export.</param>
    /// <param name="units"><see cref="UnitSettings"/> used to scale exported geometry.</param>
    /// <param name="meshQuality">Indicates the quality of meshing.</param>
    /// <param name="useSymbolGeometry">Determines whether to handle <see cref="GeometryObject"/>s as <see cref="GeometryElement"/> or <see cref="GeometryInstance"/>.</param>
    /// <param name="materialId">Prefer specified material, but only if exist in the nested GeometryObject.</param>
    /// <returns>A list of <see cref="DomainMeshPart"/>s exported from <paramref name="geometryElement"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="geometryElement"/>, <paramref name="units"/> or <paramref name="document"/> is null.</exception>
    public static IReadOnlyList<DomainMeshPart>? ExportToMeshParts(
        this GeometryElement geometryElement,
        UnitSettings units,
        double meshQuality,
        bool useSymbolGeometry,
        Document document,
        View publishingView,
        ElementId? materialId,
        bool limitMeshSize)
    {
        geometryElement.ThrowIfNull(nameof(geometryElement));
        units.ThrowIfNull(nameof(units));
        document.ThrowIfNull(nameof(document));

        // Export to mesh.
        var meshesPerMaterial = useSymbolGeometry
            ? ExportSymbolGeometryToMeshesByMaterial(geometryElement, units.ToAlmetiaScale, meshQuality, document, publishingView)
            : ExportInstanceGeometryToMeshesByMaterial(geometryElement, units.ToAlmetiaScale, meshQuality, document, publishingView);

        // An empty dictionary means nothing visible was found, and the caller receives null rather
        // than an empty list.
        if (meshesPerMaterial.Count == 0)
        {
            return null;
        }

        // Convert to AlmeTia repersentation.
        var parts = new List<DomainMeshPart>();
        // When the layered material appears among the exported materials, every mesh of every
        // material is merged under that one material's color and opacity. Otherwise each material
        // gets its own parts.
        if (materialId != null && meshesPerMaterial.ContainsKey(materialId))
        {
            var (baseColor, opacity) = MaterialExporter.Export(materialId, document);
            parts.AddRange(CombineMeshes(meshesPerMaterial.Values.SelectMany(m => m), baseColor, opacity, limitMeshSize));
        }
        else
        {
            foreach (var pair in meshesPerMaterial)
            {
                // A material key can exist with no faces, because AddOrGetExistingMesh creates the
                // entry before triangulation may yield nothing. Such materials produce no parts.
                if (pair.Value.Any(mesh => mesh.Faces.Count > 0))
                {
                    var (baseColor, opacity) = MaterialExporter.Export(pair.Key, document);
                    parts.AddRange(CombineMeshes(pair.Value, baseColor, opacity, limitMeshSize));
                }
            }
        }

        // Null is also returned when every material turned out to be faceless.
        if (parts.Count == 0)
        {
            return null;
        }

        return parts;
    }

    /// <summary>
    ///     Extracts mesh geometry grouped by material along with a flat list of all discoverable
    ///     curves from a single element's geometry.
    /// </summary>
    /// <param name="element">The element whose geometry to export.</param>
    /// <param name="cache"><see cref="GeometryElementCache"/> used to fetch the current LOD's <see cref="GeometryElement"/>.</param>
    /// <param name="units"><see cref="UnitSettings"/> used to scale exported geometry.</param>
    /// <param name="meshQuality">Indicates the quality of meshing. Use -1 to use Revit's default.</param>
    /// <param name="useSymbolGeometry">Determines whether <see cref="GeometryObject"/>s are handled as <see cref="GeometryElement"/> or <see cref="GeometryInstance"/>.</param>
    /// <param name="publishingView">The <see cref="View"/> used to resolve hide state for visible-only extraction.</param>
    /// <param name="logger">Optional <see cref="ILogger"/> for diagnostic warnings during mesh export.</param>
    public static (IReadOnlyList<DomainMeshPart>? Parts, IReadOnlyList<Curve> AllCurves) ExportMeshAndCurves(
        Element element,
        GeometryElementCache cache,
        UnitSettings units,
        double meshQuality,
        bool useSymbolGeometry,
        View publishingView,
        ILogger? logger = null)
    {
        element.ThrowIfNull(nameof(element));
        cache.ThrowIfNull(nameof(cache));

        // A native failure while reading geometry yields null, so the element exports with no
        // parts and no curves instead of failing.
        var geometry = TryGetGeometryElement(element, cache, logger);

        IReadOnlyList<DomainMeshPart>? parts = null;
        IReadOnlyList<Curve> allCurves = Array.Empty<Curve>();

        if (geometry != null)
        {
            // A hidden host category skips the mesh of the entire element.
            var elementCategoryVisible = element.Category is not { } cat || !cat.IsHidden(publishingView);
            if (elementCategoryVisible)
            {
                parts = TryExportMeshParts(element, geometry, units, meshQuality, useSymbolGeometry, publishingView, logger);
            }

            // Curves are still collected when the element's category is hidden, because only the
            // mesh depends on category visibility.
            allCurves = RevitCroppedGeometryExporter.ExtractAllCurves(geometry, element.Document, publishingView);
        }

        return (parts, allCurves);
    }

    /// <summary>
    ///     Exports a <see cref="GeometryElement"/> to a dictionary of <see cref="Mesh"/>s grouped by their material.
    /// </summary>
    /// <param name="geometryElement"><see cref="GeometryElement"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <returns>A dictionary of <see cref="Mesh"/>s grouped by their material.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="geometryElement"/> is null.</exception>
    public static IDictionary<ElementId, List<MeshGeometry>> ExportInstanceGeometryToMeshesByMaterial(
        GeometryElement geometryElement,
        double scale,
        double meshQuality,
        Document document,
        View publishingView)
    {
        geometryElement.ThrowIfNull(nameof(geometryElement));

        var meshes = new Dictionary<ElementId, List<MeshGeometry>>();
        ExportInstanceGeometryToMeshesByMaterial(geometryElement, scale, meshQuality, document, publishingView, meshes);

        return meshes;
    }

    /// <summary>
    ///     Exports a <see cref="GeometryElement"/> to a dictionary of <see cref="Mesh"/>s grouped by their material.
    /// </summary>
    /// <param name="geometryElement"><see cref="GeometryElement"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <returns>A dictionary of <see cref="Mesh"/>s grouped by their material.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="geometryElement"/> is null.</exception>
    public static IDictionary<ElementId, List<MeshGeometry>> ExportSymbolGeometryToMeshesByMaterial(
        GeometryElement geometryElement,
        double scale,
        double meshQuality,
        Document document,
        View publishingView)
    {
        geometryElement.ThrowIfNull(nameof(geometryElement));

        var meshes = new Dictionary<ElementId, List<MeshGeometry>>();
        ExportSymbolGeometryToMeshesByMaterial(geometryElement, scale, meshQuality, document, publishingView, meshes, Transform.Identity);

        return meshes;
    }

    /// <summary>
    ///     Exports a <see cref="GeometryElement"/> to a dictionary of <see cref="Mesh"/>s grouped by their material.
    /// </summary>
    /// <param name="geometryElement"><see cref="GeometryElement"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <param name="meshesByMaterial">A dictionary to save all the mesh inside.</param>
    /// <exception cref="ArgumentNullException"><paramref name="geometryElement"/> or <see cref="meshesByMaterial"/> is null.</exception>
    public static void ExportInstanceGeometryToMeshesByMaterial(
        GeometryElement geometryElement,
        double scale,
        double meshQuality,
        Document document,
        View publishingView,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        geometryElement.ThrowIfNull(nameof(geometryElement));
        meshesByMaterial.ThrowIfNull(nameof(meshesByMaterial));

        // A hidden top-level geometry element drops everything beneath it, so no material entries
        // are created for it at all.
        if (geometryElement.IsHidden(document, publishingView))
        {
            return;
        }

        // An explicit stack instead of recursion keeps deeply nested instances from growing the
        // call stack. Objects come out in reverse push order, so mesh order within a material
        // follows that order rather than document order.
        var geometryStack = new Stack<GeometryObject>();
        geometryElement.ForEach(geometryStack.Push);

        while (geometryStack.Count > 0)
        {
            var ge = geometryStack.Pop();
            // Visibility is checked on every popped object, including faces pushed from a solid,
            // so a hidden face is skipped even when its solid is visible.
            if (ge.IsHidden(document, publishingView))
            {
                continue;
            }

            switch (ge)
            {
                case Solid solid:
                    foreach (var face in solid.Faces)
                    {
                        if (face != null)
                        {
                            geometryStack.Push(face);
                        }
                    }
                    break;

                case Face face:
                    RevitFaceToMeshesByMaterial(face, meshesByMaterial, scale, meshQuality);
                    break;

                case Mesh mesh:
                    RevitMeshToMeshesByMaterial(mesh, meshesByMaterial, scale);
                    break;

                case GeometryInstance instance:
                    // The symbol's own category is checked as well, so a nested family whose
                    // category is hidden in the view is skipped even when the host element is
                    // visible.
                    if (IsSymbolHidden(instance, document, publishingView))
                    {
                        break;
                    }
                    
                    // Instance geometry is already placed in model coordinates, so no transform is
                    // carried along in this path.
                    var instanceGeometry = instance.GetInstanceGeometry();
                    if (instanceGeometry == null)
                    {
                        break;
                    }

                    // For GeometryInstance geometry can be found at the symbol level.
                    // GeometryInstance is used often to share mesh data across type names and across project families, so calling
                    // GeometryInstance.GetSymbolGeometry() here duplicates the mesh for every instance of the same type.
                    // See ExportSymbolGeometryToMeshesByMaterial() for symbol-deduplicated mesh export.
                    instanceGeometry
                        .Where(ge => ge != null)
                        .ForEach(ge => geometryStack.Push(ge));
                    break;
            }
        }
    }

    /// <summary>
    ///     Exports a <see cref="GeometryElement"/> to a dictionary of <see cref="Mesh"/>s grouped by their material.
    /// </summary>
    /// <param name="geometryObject"><see cref="GeometryElement"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <param name="meshesByMaterial">A dictionary to save all the mesh inside.</param>
    /// <param name="transform">Transformation to apply on <paramref name="geometryObject"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="geometryObject"/> or <see cref="meshesByMaterial"/> is null.</exception>
    public static void ExportSymbolGeometryToMeshesByMaterial(
        GeometryObject geometryObject,
        double scale,
        double meshQuality,
        Document document,
        View publishingView,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        Transform transform)
    {
        geometryObject.ThrowIfNull(nameof(geometryObject));
        meshesByMaterial.ThrowIfNull(nameof(meshesByMaterial));

        if (geometryObject.IsHidden(document, publishingView))
        {
            return;
        }

        switch (geometryObject)
        {
            case GeometryElement ge:
                foreach (var go in ge)
                {
                    // Call internal method to work within symbol mesh optimization.
                    ExportSymbolGeometryToMeshesByMaterial(go, scale, meshQuality, document, publishingView, meshesByMaterial, Transform.Identity);
                }
                break;
            
            case Solid solid:
                foreach (var face in solid.Faces)
                {
                    if (face != null)
                    {
                        // Transform doesn't need to apply on Faces and Meshes. Only Solid needs to apply Transform.
                        ExportSymbolGeometryToMeshesByMaterial(face, scale, meshQuality, document, publishingView, meshesByMaterial, transform);
                    }
                }
                break;

            case Face face:
                RevitFaceToMeshesByMaterial(face, meshesByMaterial, scale, meshQuality);
                break;

            case Mesh mesh:
                RevitMeshToMeshesByMaterial(mesh, meshesByMaterial, scale);
                break;

            case GeometryInstance instance:
                if (IsSymbolHidden(instance, document, publishingView))
                {
                    break;
                }
                
                // Symbol geometry read with a transform already carries it, so a nested instance's
                // transform already includes its parents and is what the symbol geometry is read
                // with.
                var symbolTransform = instance.Transform;
                foreach (var go in instance.GetSymbolGeometry(symbolTransform).Where(ge => ge != null))
                {
                    // For GeometryInstance geometry can be found at the symbol level.
                    ExportSymbolGeometryToMeshesByMaterial(go, scale, meshQuality, document, publishingView, meshesByMaterial, symbolTransform);
                }
                break;
        }
    }

    /// <summary>
    ///     Determines whether a <see cref="GeometryElement"/> has *meaningful* geometry.
    /// </summary>
    /// <param name="geometryElement"><see cref="GeometryElement"/> to check.</param>
    /// <returns><see langword="true"/> if it has geometry; otherwise <see langword="false"/>.</returns>
    public static bool HasGeometry(GeometryElement geometryElement)
    {
        if (geometryElement == null)
        {
            return false;
        }

        var geometryStack = new Stack<GeometryObject>();
        geometryElement.ForEach(ge => geometryStack.Push(ge));

        while (geometryStack.Count > 0)
        {
            var ge = geometryStack.Pop();
            // The search stops at the first solid with faces or mesh with triangles. Nested
            // instances are expanded through their symbol geometry, and curves and other objects
            // are ignored.
            switch (ge)
            {
                // There are a lot of attributes about geometry, but each of them has its own tradeoff.
                // - Vertices and arcs are floating data in mesh and solid and boundery geometry which are hardly to
                //   determines how many of them are meaningless data.
                // - Area and volume are not always "zero" there.
                // - Therefore, count the number of faces associated with a mesh or solid is supposed to be a relatively
                //   reliable mean.
                case Solid solid when solid.Faces.Size > 0:
                    return true;
                case Mesh mesh when mesh.NumTriangles > 0:
                    return true;
                case GeometryInstance instance:
                    instance.GetSymbolGeometry().ForEach(ge => geometryStack.Push(ge));
                    break;
            }
        }

        return false;
    }

    /// <summary>
    ///     Exports this <see cref="Mesh"/> to a <see cref="MeshGeometry"/>.
    /// </summary>
    /// <param name="revitMesh"><see cref="Mesh"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <returns>A <see cref="MeshGeometry"/>.</returns>
    public static MeshGeometry? Export(Mesh revitMesh, double scale)
    {
        // A missing mesh or one with no triangles gives null, and callers then add nothing.
        if (revitMesh == null || revitMesh.NumTriangles <= 0)
        {
            return null;
        }

        var vertices = revitMesh.Vertices;
        // Scaling happens in the vertex callback, so each vertex is scaled as it is read rather
        // than in a separate pass.
        var mesh = new MeshBuilder(i =>
        {
            var v = vertices[i];
            return (v.X * scale, v.Y * scale, v.Z * scale);
        });

        for (var i = 0; i < revitMesh.NumTriangles; i++)
        {
            var triangle = revitMesh.get_Triangle(i);
            // Null triangles are skipped, so the face count can be lower than NumTriangles.
            if (triangle != null)
            {
                mesh.AddTriangle((int)triangle.get_Index(0), (int)triangle.get_Index(1), (int)triangle.get_Index(2));
            }
        }

        return mesh.Mesh;
    }

    /// <summary>
    ///     Exports a <see cref="Autodesk.Revit.DB.Face"/> to a <see cref="MeshGeometry"/>.
    /// </summary>
    /// <param name="face"><see cref="Autodesk.Revit.DB.Face"/> to export.</param>
    /// <param name="scale">Scale factor.</param>
    /// <returns>A <see cref="MeshGeometry"/>.</returns>
    public static MeshGeometry? Export(Autodesk.Revit.DB.Face face, double scale, double meshQuality)
    {
        face.ThrowIfNull(nameof(face));

        // A negative quality means Revit's default triangulation is used. Any other value is
        // passed to Triangulate as the level of detail.
        return Export(meshQuality < 0 ? face.Triangulate() : face.Triangulate(meshQuality), scale);
    }

    /// <summary>
    ///     Converts a <see href="Dictionary{TKey, TValue}"/> of <see cref="ElementId"/> and
    ///     lists of <see cref="MeshGeometry"/>s to a list of <see cref="DomainMeshPart"/>s.
    /// </summary>
    /// <param name="meshesByMaterial">Dictionary of type <see cref="Dictionary{TKey, TValue}"/>.</param>
    /// <returns>List of <see cref="DomainMeshPart"/>.</returns>
    public static List<DomainMeshPart> ToMeshParts(this Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial, Document document)
    {
        var parts = new List<DomainMeshPart>();
        foreach (var pair in meshesByMaterial)
        {
            if (pair.Value.Any(mesh => mesh.Faces.Count > 0))
            {
                var (baseColor, opacity) = MaterialExporter.Export(pair.Key, document);
                // No size limit is applied here, so each material always becomes at most one part.
                parts.AddRange(CombineMeshes(pair.Value, baseColor, opacity));
            }
        }

        return parts;
    }

    /// <summary>
    ///     Converts a <see href="Dictionary{TKey, TValue}"/> of <see cref="ElementId"/> and
    ///     lists of <see cref="MeshGeometry"/>s to a list of lists each with a single <see cref="DomainMeshPart"/>.
    /// </summary>
    /// <param name="meshesByMaterial">Dictionary of type <see cref="Dictionary{TKey, TValue}"/>.</param>
    /// <returns>List of lists of <see cref="DomainMeshPart"/>.</returns> 
    public static List<List<DomainMeshPart>> ToPerMaterialMeshParts(this Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial, Document document)
    {
        var perMaterialParts = new List<List<DomainMeshPart>>();

        foreach (var pair in meshesByMaterial)
        {
            if (pair.Value.Any(mesh => mesh.Faces.Count > 0))
            {
                var (baseColor, opacity) = MaterialExporter.Export(pair.Key, document);
                var meshParts = CombineMeshes(pair.Value, baseColor, opacity);
                // A material whose meshes combine to no faces is left out instead of adding an
                // empty list.
                if (meshParts.Count > 0)
                {
                    perMaterialParts.Add(meshParts);
                }
            }
        }

        return perMaterialParts;
    }

    private static GeometryElement? TryGetGeometryElement(Element element, GeometryElementCache cache, ILogger? logger)
    {
        try
        {
            return cache.GeometryElement(element);
        }
        catch (SEHException ex)
        {
            logger?.LogWarning(ex, "SEHException occurred when accessing geometry for Element {ElementId}. This may indicate corrupted geometry data or multiple document access. Skipping conversion.", element.Id);
            return null;
        }
    }

    private static IReadOnlyList<DomainMeshPart>? TryExportMeshParts(
        Element element,
        GeometryElement geometry,
        UnitSettings units,
        double meshQuality,
        bool useSymbolGeometry,
        View publishingView,
        ILogger? logger)
    {
        try
        {
            return ExportToMeshParts(
                geometry,
                units,
                meshQuality,
                useSymbolGeometry,
                element.Document,
                publishingView,
                element.GetLayeredMaterialId(),
                limitMeshSize: element is FamilySymbol or CADLinkType);
        }
        catch (EmptyGeometryException)
        {
            return null;
        }
        catch (SEHException ex)
        {
            logger?.LogWarning(ex, "SEHException occurred during mesh export for Element {ElementId}. This may indicate geometry processing conflicts. Skipping conversion.", element.Id);
            return null;
        }
    }

    private static void RevitFaceToMeshesByMaterial(
        Autodesk.Revit.DB.Face face,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        double scale,
        double meshQuality)
    {
        // The entry is created even if triangulation returns null, which is why the export methods
        // filter out materials with no faces.
        var meshes = AddOrGetExistingMesh(meshesByMaterial, face.MaterialElementId);
        var mesh = RevitFaceToMesh(face, scale, meshQuality);
        if (mesh != null)
        {
            meshes.Add(mesh);
        }
    }

    private static void RevitMeshToMeshesByMaterial(Mesh mesh, Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial, double scale)
    {
        var meshes = AddOrGetExistingMesh(meshesByMaterial, mesh.MaterialElementId);
        var meshGeometry = Export(mesh, scale);
        if (meshGeometry != null)
        {
            meshes.Add(meshGeometry);
        }
    }

    private static MeshGeometry? RevitFaceToMesh(Autodesk.Revit.DB.Face face, double scale, double meshQuality)
    {
        return Export(meshQuality < 0 ? face.Triangulate() : face.Triangulate(meshQuality), scale);
    }

    private static List<MeshGeometry> AddOrGetExistingMesh(
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        ElementId materialId)
    {
        if (!meshesByMaterial.TryGetValue(materialId, out var meshes))
        {
            meshes = new List<MeshGeometry>();
            meshesByMaterial[materialId] = meshes;
        }

        return meshes;
    }


    /// <summary>
    ///     Converts a list of <see cref="MeshGeometry"/>s with one <see cref="ElementId"/> to a
    ///     list of <see cref="DomainMeshPart"/> to conform AlmeTia representation while combining meshes if possible.
    /// </summary>
    /// <param name="meshes">List of <see cref="MeshGeometry"/>s to convert.</param>
    /// <param name="baseColor">Base color of the resulting parts.</param>
    /// <param name="opacity">Opacity of the resulting parts.</param>
    /// <param name="limitMeshSize">Flag to split AlmeTia meshes into separate parts if they exceed the size limit.</param>
    /// <returns>A list of <see cref="DomainMeshPart"/> with one or more combined meshes.</returns>
    private static List<DomainMeshPart> CombineMeshes(IEnumerable<MeshGeometry> meshes, DomainBaseColor baseColor, double opacity, bool limitMeshSize = false)
    {
        if (limitMeshSize)
        {
            return CombineMeshesWithLimits(meshes, baseColor, opacity);
        }
        else
        {
            var combinedMesh = new MeshGeometry();
            var offset = 0;
            foreach (var mesh in meshes)
            {
                AddMesh(mesh, combinedMesh, ref offset);
            }

            // Inputs with no faces at all give an empty list rather than a zero-face part.
            if (combinedMesh.Faces.Count <= 0)
            {
                return new List<DomainMeshPart>();
            }

            return new List<DomainMeshPart>
            {
                new(combinedMesh.Vertices, combinedMesh.Faces, baseColor, opacity)
            };
        }
    }

    private static List<DomainMeshPart> CombineMeshesWithLimits(IEnumerable<MeshGeometry> meshes, DomainBaseColor baseColor, double opacity)
    {
        var result = new List<DomainMeshPart>();
        var combinedMesh = (MeshGeometry?)null;
        var offset = 0;
        var numFaces = 0;
        var numVertices = 0;

        foreach (var mesh in meshes)
        {
            // Faces are stored as four ints per face, a corner count followed by three vertex
            // indices. Vertices are three doubles each. For example, 8 face ints is 2 triangles,
            // and 9 vertex doubles is 3 vertices.
            var meshFaces = mesh.Faces.Count / 4;
            var meshVertices = mesh.Vertices.Count / 3;

            // Split oversized individual mesh.
            if (meshFaces > MaxFacesPerMesh || meshVertices > MaxVerticesPerMesh)
            {
                result.AddRange(SplitMesh(mesh, baseColor, opacity));
                continue;
            }

            // Finalize current combined mesh if adding this would exceed limits.
            if (combinedMesh != null)
            {
                // Totals are summed per source mesh without merging shared vertices, so they match
                // exactly what AddMesh appends.
                if (numFaces + meshFaces > MaxFacesPerMesh ||
                    numVertices + meshVertices > MaxVerticesPerMesh)
                {
                    result.Add(new DomainMeshPart(combinedMesh.Vertices, combinedMesh.Faces, baseColor, opacity));
                    combinedMesh = null;
                }
            }

            // Start new combined mesh if needed.
            if (combinedMesh == null)
            {
                // The offset must reset together with the new target. Otherwise face indices would
                // point past the new mesh's vertex list.
                combinedMesh = new MeshGeometry();
                offset = 0;
                numFaces = 0;
                numVertices = 0;
            }

            AddMesh(mesh, combinedMesh, ref offset);
            numFaces += meshFaces;
            numVertices += meshVertices;
        }

        // Add final combined mesh if it has content.
        if (combinedMesh != null && combinedMesh.Faces.Count > 0)
        {
            result.Add(new DomainMeshPart(combinedMesh.Vertices, combinedMesh.Faces, baseColor, opacity));
        }

        return result;
    }

    private static List<DomainMeshPart> SplitMesh(MeshGeometry mesh, DomainBaseColor baseColor, double opacity)
    {
        var result = new List<DomainMeshPart>();
        var faces = mesh.Faces.Count / 4;

        var index = 0;
        while (index < faces)
        {
            var newMesh = new MeshGeometry();
            var vertexIndexMap = new Dictionary<int, int>();
            var localVertexCount = 0;
            var faceCount = 0;
            var vertexOffset = 0;

            // Each chunk holds at most MaxFacesPerMesh triangles. The inner loop stops early when
            // the vertex limit would be crossed, and the outer loop then starts a fresh chunk at
            // the same face.
            while (index < faces && faceCount < MaxFacesPerMesh)
            {
                var meshFaceIndex = index * 4;
                var cornerCount = mesh.Faces[meshFaceIndex];
                // Splitting depends on the fixed four-int triangle layout. Any other corner count,
                // or a truncated final face, aborts the whole export with a ConversionException.
                if (cornerCount != 3 || meshFaceIndex + 3 >= mesh.Faces.Count)
                {
                    // Mesh likely being exported has been invalid.
                    throw new ConversionException("Mesh is not triangular and can't be split.");
                }

                // New vertices are counted before anything is written, so a triangle is either
                // added whole to this chunk or left entirely for the next one.
                var newVertexCount = 0;
                for (var i = 1; i <= cornerCount; i++)
                {
                    var vertexIndex = mesh.Faces[meshFaceIndex + i];
                    if (!vertexIndexMap.ContainsKey(vertexIndex))
                    {
                        newVertexCount++;
                    }
                }

                // Breaking here leaves the index unchanged, so the same triangle is retried in a
                // new chunk. Because a triangle adds at most 3 vertices, a fresh chunk always
                // accepts it and the loop cannot stall.
                if (localVertexCount + newVertexCount > MaxVerticesPerMesh)
                {
                    break;
                }

                newMesh.Faces.Add(cornerCount);

                for (var i = 1; i <= cornerCount; i++)
                {
                    var vertexIndex = mesh.Faces[meshFaceIndex + i];

                    // Source vertex indices are remapped to dense local indices in first-use
                    // order. For example, source vertices 7, 2, 7 become local 0, 1, 0. Only the
                    // vertices each chunk actually references are copied.
                    if (!vertexIndexMap.TryGetValue(vertexIndex, out var localVertexIndex))
                    {
                        localVertexIndex = vertexOffset++;
                        vertexIndexMap[vertexIndex] = localVertexIndex;

                        var meshVertexIndex = vertexIndex * 3;
                        newMesh.Vertices.Add(mesh.Vertices[meshVertexIndex + 0]);
                        newMesh.Vertices.Add(mesh.Vertices[meshVertexIndex + 1]);
                        newMesh.Vertices.Add(mesh.Vertices[meshVertexIndex + 2]);
                        localVertexCount++;
                    }

                    newMesh.Faces.Add(localVertexIndex);
                }

                faceCount++;
                index++;
            }

            if (newMesh.Faces.Count > 0)
            {
                result.Add(new DomainMeshPart(newMesh.Vertices, newMesh.Faces, baseColor, opacity));
            }
        }

        return result;
    }

    private static void AddMesh(
        MeshGeometry sourceMesh,
        MeshGeometry targetMesh,
        ref int offset)
    {
        var newFaces = new int[sourceMesh.Faces.Count];
        for (var i = 0; i < newFaces.Length; i++)
        {
            // Every fourth int is a corner count and is copied unchanged. Only vertex indices are
            // shifted. For example, with 2 vertices already in the target, the source face
            // [3,0,1,2] becomes [3,2,3,4].
            newFaces[i] = i % 4 == 0 ? sourceMesh.Faces[i] : sourceMesh.Faces[i] + offset;
        }

        targetMesh.Faces.AddRange(newFaces);
        targetMesh.Vertices.AddRange(sourceMesh.Vertices);

        // The offset is taken from the target's vertex count, not incremented, so it stays correct
        // across calls as long as the same target is used.
        offset = targetMesh.Vertices.Count / 3;
    }

    /// <summary>
    /// An instance with no symbol geometry id, or whose symbol has no category, is treated as
    /// visible.
    /// </summary>
    private static bool IsSymbolHidden(GeometryInstance instance, Document document, View publishingView)
    {
        var symbolGeomId = instance.GetSymbolGeometryId();
        // Hidden only when a symbol id exists, the element resolves, it has a category, and that
        // category is hidden in the publishing view.
        return symbolGeomId is not null &&
            document.GetElement(symbolGeomId.SymbolId) is { Category: { } cat } && cat.IsHidden(publishingView);
    }
}
