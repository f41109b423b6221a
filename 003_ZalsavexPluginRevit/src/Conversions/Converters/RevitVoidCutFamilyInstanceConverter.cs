/*
 * Turns a family instance queued as a void-cut conversion into domain meshes grouped by material.
 * ConvertCallback builds section-box clipping planes when a section box is set. It then exports
 * the instance geometry per material using the pending world transform, and throws
 * EmptyGeometryException when the exporter returns null. Face counts for the instance and for its
 * referenced symbol are computed only for trace logging. AddDomainMeshes turns each material group
 * into meshes that share the instance's parameters but carry their own synthetic element id and
 * new version Guid. Every mesh is then assigned to the parent model and returned in a single
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    /// <summary>
    /// Converts void-cut family instances into domain meshes, one set per material.
    /// <para>
    /// Uses <see cref="RevitInstanceGeometryMeshExporter.TryExportMeshesByMaterial"/> on the instance geometry, clipped by the section box planes when a
    /// section box is active.
    /// </para>
    /// </summary>
    internal class RevitVoidCutFamilyInstanceConverter : MainThreadConverterBase<RevitVoidCutInstanceConversion>
    {
        /// <summary>
        /// Supplies the ElementId written into each material group's external properties, so the
        /// groups do not carry the instance's real id.
        /// </summary>
        private readonly RevitSyntheticElementIdGenerator syntheticElementIdGenerator;
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitVoidCutFamilyInstanceConverter"/> class and registers the conversion callback with the
        /// main-thread dispatcher.
        /// </summary>
        /// <param name="syntheticElementIdGenerator">Provider for synthetic Revit element identifiers used when vertex identifiers are not available.</param>
        /// <param name="mainThreadDispatcher">Dispatcher that executes Revit API work on the main thread.</param>
        /// <param name="logger">Logger for diagnostics.</param>
        /// <exception cref="ArgumentNullException">Thrown when any of the parameters is <see langword="null"/>.</exception>
        public RevitVoidCutFamilyInstanceConverter(
            RevitSyntheticElementIdGenerator syntheticElementIdGenerator,
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitVoidCutFamilyInstanceConverter> logger)
            : base(mainThreadDispatcher, logger)
        {
            this.syntheticElementIdGenerator = syntheticElementIdGenerator.ThrowIfNull();
            this.logger = logger;
        }

        /// <summary>
        /// Only FamilyInstance elements pass, and ConvertCallback's direct cast relies on this
        /// filter.
        /// </summary>
        protected override bool CanConvert(RevitVoidCutInstanceConversion pendingConversion)
            => base.CanConvert(pendingConversion) && pendingConversion.Element is FamilyInstance;

        protected override IConversionResult ConvertCallback(RevitVoidCutInstanceConversion pendingConversion)
        {
            Autodesk.Revit.DB.Element element = pendingConversion.Element;
            var familyInstance = (FamilyInstance)element;
            Revit3DConversionOptions options = pendingConversion.ConversionOptions;

            // Null planes mean no clipping, and they are passed to the exporter as they are.
            IReadOnlyList<Autodesk.Revit.DB.Plane>? sectionBoxPlanes = pendingConversion.SectionBox != null
                ? RevitCroppedGeometryExporter.BuildSectionBoxPlanes(pendingConversion.SectionBox)
                : null;

            logger.LogTrace(
                "Instance-geometry family conversion started. InstanceId={InstanceId}, SymbolId={SymbolId}, GeometryToWorldIsIdentity={GeometryToWorldIsIdentity}, SectionBoxActive={SectionBoxActive}, MeshParentAssetId={MeshParentAssetId}.",
                element.Id.ToLong(),
                pendingConversion.ReferencedSymbolId.ToLong(),
                pendingConversion.WorldTransform.IsIdentity,
                sectionBoxPlanes != null,
                pendingConversion.MeshParentAssetId);

            // A null dictionary aborts the conversion with EmptyGeometryException, whose message
            // is the element id. An empty dictionary does not throw here and reaches the empty
            // check in AddDomainMeshes.
            Dictionary<Autodesk.Revit.DB.ElementId, List<MeshGeometry>> beforeSanitizeByMaterial =
                    RevitInstanceGeometryMeshExporter.TryExportMeshesByMaterial(familyInstance, options.GeometryCache, options, pendingConversion.WorldTransform, sectionBoxPlanes)
                ?? throw new EmptyGeometryException(element.Id.ToString());

            // Both face counts are used only in the trace message that follows. They do not affect
            // the exported meshes.
            int instanceMeshFaceCount = CountMeshFaces(beforeSanitizeByMaterial);
            int referencedSymbolMeshFaceCount = TryCountSymbolMeshFaces(options, pendingConversion.ReferencedSymbolId);

            logger.LogTrace(
                "Instance-geometry mesh export finished. InstanceId={InstanceId}, InstanceFaceCount={InstanceFaceCount}, SymbolFaceCount={SymbolFaceCount}, MaterialBuckets={MaterialBuckets}.",
                element.Id.ToLong(),
                instanceMeshFaceCount,
                referencedSymbolMeshFaceCount,
                beforeSanitizeByMaterial.Count);

            var domainMeshes = new List<DomainObject>();

            AddDomainMeshes(
                beforeSanitizeByMaterial,
                familyInstance,
                pendingConversion.ReferencedSymbolId,
                options,
                pendingConversion.Version,
                pendingConversion.MeshParentAssetId,
                domainMeshes);

            // The trace message logs how many domain meshes were produced from all material
            // buckets.
            logger.LogTrace(
                "Instance-geometry family conversion finished. InstanceId={InstanceId}, DomainMeshes={DomainMeshesCount}, MeshParentAssetId={MeshParentAssetId}.",
                element.Id.ToLong(),
                domainMeshes.Count,
                pendingConversion.MeshParentAssetId);

            // The parent model is assigned to every mesh before the result is built. When there
            // are no meshes, the result simply holds no objects.
            foreach (DomainObject meshGeometry in domainMeshes)
                options.AssignParentModel(meshGeometry);

            return new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                element,
                new DomainObjects(domainMeshes),
                pendingConversion.ChangeType);
        }

        /// <summary>
        /// Returns 0 when the id does not resolve to a FamilySymbol or when the cache has no
        /// geometry for it. Otherwise it exports the symbol's geometry per material, using the same
        /// scale, mesh quality, document and view as the instance, and counts its faces.
        /// </summary>
        private static int TryCountSymbolMeshFaces(Revit3DConversionOptions options, Autodesk.Revit.DB.ElementId symbolId)
        {
            if (options.Document.GetElement(symbolId) is not Autodesk.Revit.DB.FamilySymbol symbol)
                return 0;

            Autodesk.Revit.DB.GeometryElement? geometryElement = options.GeometryCache.GeometryElement(symbol);

            if (geometryElement == null)
                return 0;

            var symbolMeshes = GeometryExporter.ExportSymbolGeometryToMeshesByMaterial(
                geometryElement,
                options.Units.ToAlmetiaScale,
                options.MeshQuality,
                options.Document,
                options.PublishingView);

            return CountMeshFaces(symbolMeshes);
        }

        /// <summary>
        /// Faces is a flat list in which each face is stored as a vertex count followed by that
        /// many indices. For example, [3,0,1,2,4,2,3,4,5] reads a 3 at index 0 (count 1), jumps to
        /// index 4, reads a 4 (count 2), then jumps to 9 and stops, giving 2 faces.
        /// </summary>
        private static int CountMeshFaces(IDictionary<Autodesk.Revit.DB.ElementId, List<MeshGeometry>> meshesByMaterial)
        {
            var faceCount = 0;

            foreach (MeshGeometry mesh in meshesByMaterial.Values.SelectMany(meshes => meshes))
            {
                for (var index = 0; index < mesh.Faces.Count;)
                {
                    var vertexCount = mesh.Faces[index];

                    // Entries with fewer than three vertices are stepped over but not counted as
                    // faces.
                    if (vertexCount >= 3)
                        faceCount++;

                    // Skips the count entry itself plus its vertex indices to land on the next
                    // face's count.
                    index += vertexCount + 1;
                }
            }

            return faceCount;
        }

        private void AddDomainMeshes(
            Dictionary<Autodesk.Revit.DB.ElementId, List<MeshGeometry>> meshesByMaterial,
            FamilyInstance familyInstance,
            Autodesk.Revit.DB.ElementId symbolId,
            Revit3DConversionOptions options,
            Guid version,
            Guid meshParentAssetId,
            List<DomainObject> domainMeshes)
        {
            // Produces one list of mesh parts per material bucket. Each list becomes its own set
            // of domain meshes below.
            List<List<DomainMeshPart>> perMaterial = GeometryExporter.ToPerMaterialMeshParts(meshesByMaterial, options.Document);

            // With no material groups, the method logs and adds nothing, so the caller returns a
            // result with no objects instead of throwing.
            if (perMaterial.Count == 0)
            {
                logger.LogDebug(
                    "No meshes to export. RootInstanceId={RootInstanceId}, SymbolId={SymbolId}.",
                    familyInstance.Id.ToLong(),
                    symbolId.ToLong());

                return;
            }

            // The parameters are read once and shared by the meshes of every material group.
            Dictionary<string, string> allParameters = familyInstance.GetAllParameters(logger);

            foreach (List<DomainMeshPart> meshParts in perMaterial)
            {
                // Read inside the loop, once per material group, before its id and version are
                // replaced.
                DomainExternalProperties externalProperties = GetExternalProperties(familyInstance, version, null);

                if (externalProperties.RevitObjectBase != null)
                {
                    // Each group gets a synthetic element id and a random version Guid, so mesh
                    // records from one instance are told apart by id.
                    externalProperties.RevitObjectBase.ElementId = this.syntheticElementIdGenerator.Next();
                    externalProperties.RevitObjectBase.Version = Guid.NewGuid();
                }

                // Each group uses an id provider seeded with a fresh Guid. Its meshes are parented
                // to meshParentAssetId and named with the instance's display name.
                IReadOnlyList<DomainMesh> newMeshes = DomainMeshFactory.CreateMeshes(
                    new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
                    meshParts,
                    options.Units.TargetUnit,
                    externalProperties,
                    null,
                    allParameters,
                    meshParentAssetId,
                    familyInstance.GetZalsavexDisplayName());

                domainMeshes.AddRange(newMeshes);
            }
        }
    }
}
