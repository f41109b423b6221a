/*
 * Builds the domain meshes for a Revit stairs element or a multistory stairs group. Runs, landings
 * and supports are gathered according to the publishing view's category visibility. Their
 * geometry, optionally raised by a level translation, is merged into one material-keyed mesh
 * dictionary, and reference entries are numbered by a partIndex counter shared by reference. The
 * plain export and the multistory export both throw EmptyGeometryException when nothing is
 * produced, then pass the parts to CreateDomainMeshes. The section-box variant exports each child
 * stairs as a whole element through ElementExporter and skips children that have no geometry.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters
{
    internal static class StairsExporter
    {
        /// <summary>
        /// Exports a single stairs element. Its sub-elements all write into one meshesByMaterial
        /// dictionary, so faces that share a material end up in the same list before they are
        /// converted to parts.
        /// </summary>
        public static IReadOnlyList<DomainMesh> Export(
            Stairs stairs,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            Guid objectId,
            double meshQuality,
            DomainExternalProperties? externalProperties,
            Guid? parentObjectId,
            bool exportReferences,
            ILogger logger)
        {
            var elementId = stairs.Id;
            var meshesByMaterial = new Dictionary<ElementId, List<MeshGeometry>>();
            var referenceEntries = exportReferences ? new List<DomainReferenceGeometryEntry>() : null;
            int partIndex = 0;

            // InvalidElementId as the level means GetLevelTransformation returns null, so the
            // stairs are exported at their modeled height.
            ExportStairsMeshes(stairs, publishingView, cache, units, meshesByMaterial, ElementId.InvalidElementId, meshQuality, exportReferences, referenceEntries, ref partIndex, logger);

            // Two separate checks are needed. The dictionary can be empty, or it can be non-empty
            // but still yield no parts after ToMeshParts; either case is an error for the element
            // id.
            if (meshesByMaterial.Count <= 0)
                throw new Core.Exceptions.EmptyGeometryException(elementId.ToString());

            var parts = GeometryExporter.ToMeshParts(meshesByMaterial, stairs.Document);
            if (parts.Count == 0)
                throw new Core.Exceptions.EmptyGeometryException(elementId.ToString());

            return CreateDomainMeshes(
                parts,
                objectId,
                elementId.ToString(),
                stairs.GetAllParameters(logger, true),
                units.TargetUnit,
                externalProperties,
                parentObjectId,
                stairs.GetZalsavexDisplayName(),
                referenceEntries,
                exportReferences,
                includeSourceProperties: true);
        }

        /// <summary>
        /// Exports every child stairs of a multistory group into one shared mesh dictionary and one
        /// reference list. A child id that does not resolve to a Stairs element is logged and
        /// skipped, not treated as a failure.
        /// </summary>
        public static IReadOnlyList<DomainMesh> ExportMultistoryStairs(
            this MultistoryStairs multistoryStairs,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            Guid objectId,
            double meshQuality,
            DomainExternalProperties? externalProperties,
            Guid? parentObjectId,
            bool exportReferences,
            ILogger logger)
        {
            var elementId = multistoryStairs.Id;
            var stairsList = multistoryStairs.GetAllStairsIds();
            var meshesByMaterial = new Dictionary<ElementId, List<MeshGeometry>>();
            var referenceEntries = exportReferences ? new List<DomainReferenceGeometryEntry>() : null;
            int partIndex = 0;

            foreach (var stairsId in stairsList)
            {
                if (multistoryStairs.Document.GetElement(stairsId) is not Stairs stairs)
                {
                    logger.LogWarning("Corrupted Stairs in MultistoryStairs.");
                    continue;
                }

                // Unpinned children are exported as independent stairs at their own height.
                bool isPinned = multistoryStairs.IsPinned(stairs);

                if (!isPinned)
                {
                    ExportStairsMeshes(stairs, publishingView, cache, units, meshesByMaterial, ElementId.InvalidElementId, meshQuality, exportReferences, referenceEntries, ref partIndex, logger);
                    continue;
                }

                // A pinned child that is not the standard stairs goes through the same standalone
                // path as an unpinned one. Only the standard stairs gets per-level copies.
                if (stairs.Id != multistoryStairs.StandardStairsId)
                {
                    ExportStairsMeshes(stairs, publishingView, cache, units, meshesByMaterial, ElementId.InvalidElementId, meshQuality, exportReferences, referenceEntries, ref partIndex, logger);
                }
                else
                {
                    // The standard stairs' sub-elements are collected once and re-exported for
                    // each placement level with that level's vertical translation. References are
                    // also appended per level, so partIndex advances for every copy.
                    var stairsElements = CollectStairsElements(stairs, publishingView, logger);
                    var levels = multistoryStairs.GetStairsPlacementLevels(stairs);
                    foreach (var levelId in levels)
                    {
                        var transform = GetLevelTransformation(stairs, levelId);
                        ExportStairsElements(stairs, stairsElements, publishingView, cache, units, meshesByMaterial, transform, meshQuality);
                        if (exportReferences && referenceEntries is not null)
                        {
                            RevitStairsReferenceHelpers.AppendReferencesForStairsParts(
                                stairs, publishingView, cache, units.ToAlmetiaScale, transform, logger, referenceEntries, ref partIndex);
                        }
                    }
                }
            }

            if (meshesByMaterial.Count <= 0)
                throw new Core.Exceptions.EmptyGeometryException(elementId.ToString());

            var parts = GeometryExporter.ToMeshParts(meshesByMaterial, multistoryStairs.Document);
            if (parts.Count == 0)
                throw new Core.Exceptions.EmptyGeometryException(elementId.ToString());

            return CreateDomainMeshes(
                parts,
                objectId,
                elementId.ToString(),
                multistoryStairs.GetAllParameters(logger, true),
                units.TargetUnit,
                externalProperties,
                parentObjectId,
                multistoryStairs.GetZalsavexDisplayName(),
                referenceEntries,
                exportReferences,
                includeSourceProperties: true);
        }

        /// <summary>
        /// Multistory export for a section box: each child stairs is exported as a whole element
        /// and skipped when it yields no geometry.
        /// </summary>
        public static IReadOnlyList<DomainMesh> ExportMultistoryStairsForSectionBox(
            this MultistoryStairs multistoryStairs,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            Guid objectId,
            double meshQuality,
            DomainExternalProperties? externalProperties,
            Guid? parentObjectId,
            bool exportReferences,
            ILogger logger)
        {
            var elementId = multistoryStairs.Id;
            var merged = new List<DomainMeshPart>();
            var referenceEntries = exportReferences ? new List<DomainReferenceGeometryEntry>() : null;
            int partIndex = 0;

            var stairsList = multistoryStairs.GetAllStairsIds();
            logger.LogDebug(
                "SectionBox multistory export start: MultistoryStairsId={MultistoryStairsId}, StandardStairsId={StandardStairsId}, childStairsCount={ChildCount}",
                elementId.ToLong(),
                multistoryStairs.StandardStairsId.ToLong(),
                stairsList.Count);

            foreach (var stairsId in stairsList)
            {
                if (multistoryStairs.Document.GetElement(stairsId) is not Stairs stairs)
                {
                    logger.LogWarning("Corrupted Stairs in MultistoryStairs.");
                    continue;
                }

                // Each child is exported untransformed, whether or not it is pinned or is the
                // standard stairs. Children without geometry are skipped inside
                // TryAppendWholeStairsMeshParts.
                TryAppendWholeStairsMeshParts(stairs, null, publishingView, cache, units, meshQuality, externalProperties, merged, logger);
                // References are appended for every resolved child, even one whose mesh export was
                // skipped as empty.
                if (exportReferences && referenceEntries is not null)
                {
                    RevitStairsReferenceHelpers.AppendReferencesForWholeStairs(
                        stairs, publishingView, cache, units.ToAlmetiaScale, null, referenceEntries, ref partIndex);
                }
            }

            // Fails only when no child produced any part. This call passes includeSourceProperties
            // as false, so the resulting meshes carry no source properties.
            if (merged.Count == 0)
                throw new Core.Exceptions.EmptyGeometryException(elementId.ToString());

            return CreateDomainMeshes(
                merged,
                objectId,
                elementId.ToString(),
                multistoryStairs.GetAllParameters(logger, true),
                units.TargetUnit,
                externalProperties,
                parentObjectId,
                multistoryStairs.GetZalsavexDisplayName(),
                referenceEntries,
                exportReferences,
                includeSourceProperties: false);
        }

        /// <summary>
        /// Returns true when the view shows the stairs-run category. When runs are hidden, it
        /// returns true only if the type's run type has neither risers nor treads. It returns false
        /// if the run type has treads or risers, is missing, or the type is not a StairsType.
        /// Example: runs hidden and a run type with treads but no risers gives false.
        /// </summary>
        public static bool ShouldIncludeRunsAndLandings(Stairs stairs, View publishingView)
        {
            var doc = stairs.Document;
            var typeElement = doc.GetElement(stairs.GetTypeId());

            if (publishingView.GetCategoryHidden(new ElementId(Zalsavex.Plugin.Revit.Framework.Enums.BuiltInCategorySafe.StairsRun)))
            {
                if (typeElement is StairsType stairsType)
                {
                    var runType = doc.GetElement(stairsType.RunType) as StairsRunType;

                    if (runType is not null && !runType.HasRisers)
                        return !runType.HasTreads;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reference geometry is built only when references are requested and a list exists. The id
        /// provider is seeded with objectId, and the provider alone assigns ids to the parts.
        /// </summary>
        private static IReadOnlyList<DomainMesh> CreateDomainMeshes(
            IReadOnlyList<DomainMeshPart> parts,
            Guid objectId,
            string sourceId,
            Dictionary<string, string> properties,
            DomainUnit unit,
            DomainExternalProperties? externalProperties,
            Guid? parentObjectId,
            string name,
            IList<DomainReferenceGeometryEntry>? referenceEntries,
            bool exportReferences,
            bool includeSourceProperties = true)
        {
            DomainReferenceGeometry? referenceGeometry = null;
            if (exportReferences && referenceEntries is not null)
                referenceGeometry = RevitStairsReferenceHelpers.ToReferenceGeometry(referenceEntries);

            // Source properties record the source id with the "Revit" label and an empty list.
            DomainSourceProperties? sourceProperties = includeSourceProperties
                ? SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", Array.Empty<string>())
                : null;

            return DomainMeshFactory.CreateMeshes(
                new UniqueZalsavexObjectIdProvider(objectId),
                parts,
                unit,
                externalProperties,
                sourceProperties,
                properties,
                parentObjectId,
                name,
                referenceGeometry);
        }

        /// <summary>
        /// Only EmptyGeometryException is caught, so a child with no geometry is skipped. Any other
        /// exception from ElementExporter.Export propagates and ends the whole section-box export.
        /// </summary>
        private static void TryAppendWholeStairsMeshParts(
            Stairs stairs,
            Transform? transform,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            double meshQuality,
            DomainExternalProperties? externalProperties,
            List<DomainMeshPart> merged,
            ILogger logger)
        {
            try
            {
                var parts = ElementExporter.Export(
                    stairs,
                    cache,
                    units,
                    meshQuality,
                    useSymbolGeometry: false,
                    externalProperties,
                    publishingView,
                    logger,
                    transform);
                merged.AddRange(parts);
                logger.LogDebug(
                    "SectionBox multistory export appended meshes: StairsId={StairsId}, sliceMeshes={SliceMeshCount}, mergedMeshesSoFar={MergedMeshCount}",
                    stairs.Id.ToLong(),
                    parts.Count,
                    merged.Count);
            }
            catch (Core.Exceptions.EmptyGeometryException)
            {
                logger.LogDebug("Skipping child Stairs {StairsId}: no whole-element geometry under section box.", stairs.Id.ToLong());
            }
        }

        /// <summary>
        /// Supports are added on their own visibility test, independent of the runs and landings
        /// decision. The HashSet keeps an element from being exported twice if it appears in more
        /// than one list.
        /// </summary>
        private static HashSet<Element> CollectStairsElements(
            Stairs stairs,
            View publishingView,
            ILogger logger)
        {
            var stairsElements = new HashSet<Element>();
            
            if (ShouldIncludeRunsAndLandings(stairs, publishingView))
            {
                stairs.GetStairsRuns().ForEach(elementId =>
                {
                    try
                    {
                        // A missing element is turned into an exception that is logged here, so
                        // one bad id does not stop the remaining runs, landings or supports from
                        // being collected.
                        var el = stairs.Document.GetElement(elementId) ?? throw new NullReferenceException();
                        stairsElements.Add(el);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Unable to get stairs element.");
                    }
                });
                stairs.GetStairsLandings().ForEach(elementId =>
                {
                    try
                    {
                        var el = stairs.Document.GetElement(elementId) ?? throw new NullReferenceException();
                        stairsElements.Add(el);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Unable to get stairs element.");
                    }
                });
            }
            
            // Supports are included unless the publishing view hides the stairs-support category.
            if (!publishingView.GetCategoryHidden(new ElementId(Zalsavex.Plugin.Revit.Framework.Enums.BuiltInCategorySafe.StairsSupport)))
            {
                stairs.GetStairsSupports().ForEach(elementId =>
                {
                    try
                    {
                        var el = stairs.Document.GetElement(elementId) ?? throw new NullReferenceException();
                        stairsElements.Add(el);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Unable to get stairs element.");
                    }
                });
            }

            return stairsElements;
        }

        /// <summary>
        /// Returns null for InvalidElementId, meaning no movement. Otherwise it returns a pure Z
        /// translation from the stairs' base elevation to the level's project elevation. A level id
        /// that does not resolve to a Level counts as elevation 0. Example: base 10 and level 22
        /// give a +12 Z shift in internal units.
        /// </summary>
        private static Transform? GetLevelTransformation(Stairs stairs, ElementId levelId)
        {
            Transform? transform = null;
            
            if (levelId != ElementId.InvalidElementId)
            {
                var destLevel = stairs.Document.GetElement(levelId) as Level;
                var deltaElevation = (destLevel?.ProjectElevation ?? 0) - stairs.BaseElevation;
                transform = Transform.CreateTranslation(XYZ.BasisZ * deltaElevation);
            }
            
            return transform;
        }

        private static void ExportStairsElements(
            Stairs stairs,
            HashSet<Element> stairsElements,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
            Transform? transform,
            double meshQuality)
        {
            // Sub-elements without cached geometry are skipped silently. Meshes from every element
            // accumulate in the caller's dictionary.
            foreach (var element in stairsElements)
            {
                var geomElement = cache.GeometryElement(element);
                
                if (geomElement is null)
                    continue;

                // The translation is applied in Revit internal units before the exporter scales
                // coordinates, so no rescaling is needed afterwards.
                geomElement = transform is not null ? geomElement.GetTransformed(transform) : geomElement;
                GeometryExporter.ExportInstanceGeometryToMeshesByMaterial(
                    geometryElement: geomElement,
                    scale: units.ToAlmetiaScale,
                    meshQuality: meshQuality,
                    document: stairs.Document,
                    publishingView: publishingView,
                    meshesByMaterial: meshesByMaterial);
            }
        }

        /// <summary>
        /// Collects, optionally translates and meshes one stairs, then appends its part references.
        /// partIndex is passed by ref so numbering continues across calls that share one reference
        /// list.
        /// </summary>
        private static void ExportStairsMeshes(
            Stairs stairs,
            View publishingView,
            GeometryElementCache cache,
            UnitSettings units,
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
            ElementId levelId,
            double meshQuality,
            bool exportReferences,
            IList<DomainReferenceGeometryEntry>? referenceEntries,
            ref int partIndex,
            ILogger logger)
        {
            var stairsElements = CollectStairsElements(stairs, publishingView, logger);
            var transform = GetLevelTransformation(stairs, levelId);

            ExportStairsElements(stairs, stairsElements, publishingView, cache, units, meshesByMaterial, transform, meshQuality);

            if (exportReferences && referenceEntries is not null)
            {
                RevitStairsReferenceHelpers.AppendReferencesForStairsParts(
                    stairs, publishingView, cache, units.ToAlmetiaScale, transform, logger, referenceEntries, ref partIndex);
            }
        }
    }
}
