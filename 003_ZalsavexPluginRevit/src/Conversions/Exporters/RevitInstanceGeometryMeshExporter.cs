/*
 * Turns a family instance's geometry into triangle meshes grouped by material, placed in world
 * coordinates. TryExportMeshesByMaterial reads the cached geometry and then takes one of two
 * paths. When section planes are given, it hands the geometry and world transform to the cropped
 * exporter. Otherwise it exports the instance geometry and then moves the already scaled vertices
 * with TransformMeshes. An empty result is reported as null instead of an empty dictionary.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters
{
    internal static class RevitInstanceGeometryMeshExporter
    {
        /// <summary>
        /// Returns null both when the cache holds no geometry and when neither path produces a
        /// mesh, so callers only need one null check. Any non-null dictionary has at least one
        /// material entry.
        /// </summary>
        internal static Dictionary<ElementId, List<MeshGeometry>>? TryExportMeshesByMaterial(
            FamilyInstance familyInstance,
            GeometryElementCache geometryCache,
            Revit3DConversionOptions options,
            Transform worldTransform,
            IReadOnlyList<Plane>? sectionPlanes)
        {
            var baseGeom = geometryCache.GeometryElement(familyInstance);
            if (baseGeom is null)
                return null;

            var meshes = new Dictionary<ElementId, List<MeshGeometry>>();
            if (sectionPlanes is not null)
            {
                RevitCroppedGeometryExporter.CollectCroppedInstanceMeshes(
                    baseGeom,
                    worldTransform,
                    sectionPlanes,
                    options.Units,
                    options.MeshQuality,
                    meshes);
            }
            else
            {
                // The exporter already multiplies coordinates by the unit scale, so the world
                // transform cannot be applied to the Revit geometry at this point and is applied
                // to the vertex values afterwards instead.
                meshes = new Dictionary<ElementId, List<MeshGeometry>>(
                    GeometryExporter.ExportInstanceGeometryToMeshesByMaterial(
                        baseGeom,
                        options.Units.ToAlmetiaScale,
                        options.MeshQuality,
                        familyInstance.Document,
                        options.PublishingView));
                // An identity transform would leave every vertex unchanged, so the per-vertex pass
                // is skipped.
                if (!worldTransform.IsIdentity)
                {
                    TransformMeshes(meshes, worldTransform, options.Units.ToAlmetiaScale);
                }
            }

            return meshes.Count > 0 ? meshes : null;
        }

        /// <summary>
        /// Vertices are a flat list of x, y, z triples in scaled units. Each point is divided by
        /// the scale to get back to Revit internal units, transformed, then scaled again, so that
        /// translations act in the units they were defined in. Example with scale 0.3048 and a 2 ft
        /// X translation: 0.3048 becomes 1, then 3, then 0.9144.
        /// </summary>
        private static void TransformMeshes(
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
            Transform transform,
            double scale)
        {
            foreach (var meshGeometryList in meshesByMaterial.Values)
            {
                foreach (var meshGeometry in meshGeometryList)
                {
                    for (int i = 0; i < meshGeometry.Vertices.Count; i += 3)
                    {
                        var transformedPoint = transform.OfPoint(
                            new XYZ(
                                meshGeometry.Vertices[i] / scale,
                                meshGeometry.Vertices[i + 1] / scale,
                                meshGeometry.Vertices[i + 2] / scale));
                        meshGeometry.Vertices[i] = transformedPoint.X * scale;
                        meshGeometry.Vertices[i + 1] = transformedPoint.Y * scale;
                        meshGeometry.Vertices[i + 2] = transformedPoint.Z * scale;
                    }
                }
            }
        }
    }
}
