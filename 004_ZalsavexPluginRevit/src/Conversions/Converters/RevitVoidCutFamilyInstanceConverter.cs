/*
 * Converts a family instance into per-material domain meshes built from the instance's own
 * geometry in world space, optionally cut by a section box. ConvertCallback exports meshes grouped
 * by material and counts faces on both the instance and its family symbol for trace logging.
 * AddDomainMeshes then splits the meshes into material parts and makes domain meshes for each
 * part, giving each one a synthetic element id. Every produced object gets the parent model from
 * the options before all are returned as one conversion result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Domain.Data.Zalsavex;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitVoidCutFamilyInstanceConverter(
    RevitSyntheticElementIdGenerator syntheticElementIdGenerator,
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitVoidCutFamilyInstanceConverter> logger)
    : MainThreadConverterBase<RevitVoidCutInstanceConversion>(mainThreadDispatcher, logger)
{
    /// <summary>
    /// Supplies the synthetic element ids written into each material part's external properties.
    /// </summary>
    private readonly RevitSyntheticElementIdGenerator syntheticElementIdGenerator = syntheticElementIdGenerator.ThrowIfNull();

    /// <inheritdoc />
    protected override bool CanConvert(RevitVoidCutInstanceConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is FamilyInstance;

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitVoidCutInstanceConversion pendingConversion)
    {
        // The cast holds because CanConvert accepts only conversions whose element is a
        // FamilyInstance.
        var familyInstance = (FamilyInstance)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // Section box planes are built only when a section box is present; otherwise null is
        // passed on to the mesh export.
        var sectionBoxPlanes = pendingConversion.SectionBox is not null
            ? RevitCroppedGeometryExporter.BuildSectionBoxPlanes(
                pendingConversion.SectionBox)
            : null;
        logger.LogTrace(
            "Instance-geometry family conversion started. InstanceId={InstanceId}, SymbolId={SymbolId}, GeometryToWorldIsIdentity={GeometryToWorldIsIdentity}, SectionBoxActive={SectionBoxActive}, MeshParentAssetId={MeshParentAssetId}.",
            familyInstance.Id.ToLong(),
            pendingConversion.ReferencedSymbolId.ToLong(),
            pendingConversion.WorldTransform.IsIdentity,
            sectionBoxPlanes is not null,
            pendingConversion.MeshParentAssetId);

        // A null export result becomes an EmptyGeometryException carrying the instance id, so the
        // instance fails to convert instead of yielding an empty result.
        var meshesByMaterial = RevitInstanceGeometryMeshExporter.TryExportMeshesByMaterial(
            familyInstance,
            options.GeometryCache,
            options,
            pendingConversion.WorldTransform,
            sectionBoxPlanes) ?? throw new EmptyGeometryException(familyInstance.Id.ToString());

        // Both face counts are used only in the trace log below; the symbol count re-exports the
        // symbol's geometry to get its value.
        var instanceFaceCount = CountMeshFaces(meshesByMaterial);
        var symbolFaceCount = TryCountSymbolMeshFaces(options, pendingConversion.ReferencedSymbolId);

        logger.LogTrace(
            "Instance-geometry mesh export finished. InstanceId={InstanceId}, InstanceFaceCount={InstanceFaceCount}, SymbolFaceCount={SymbolFaceCount}, MaterialBuckets={MaterialBuckets}.",
            familyInstance.Id.ToLong(),
            instanceFaceCount,
            symbolFaceCount,
            meshesByMaterial.Count);

        var generatedObjects = new List<DomainObject>();
        AddDomainMeshes(
            meshesByMaterial,
            familyInstance,
            pendingConversion.ReferencedSymbolId,
            options,
            pendingConversion.Version,
            pendingConversion.MeshParentAssetId,
            generatedObjects);

        logger.LogTrace(
            "Instance-geometry family conversion finished. InstanceId={InstanceId}, DomainMeshes={DomainMeshesCount}, MeshParentAssetId={MeshParentAssetId}.",
            familyInstance.Id.ToLong(),
            generatedObjects.Count,
            pendingConversion.MeshParentAssetId);

        // Every generated mesh is tied to the parent model held by the options.
        foreach (var generatedObject in generatedObjects)
        {
            options.AssignParentModel(generatedObject);
        }

        // The final flag is passed as true here rather than read from the pending conversion.
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            familyInstance,
            new DomainObjects(generatedObjects),
            pendingConversion.ChangeType,
            null,
            true);
    }

    /// <summary>
    /// Returns 0 when the id does not resolve to a FamilySymbol, or when the geometry cache has no
    /// geometry for it.
    /// </summary>
    private static int TryCountSymbolMeshFaces(Revit3DConversionOptions options, ElementId symbolId)
    {
        if (options.Document.GetElement(symbolId) is not FamilySymbol symbol)
            return 0;

        var geometryElement = options.GeometryCache.GeometryElement(symbol);
        if (geometryElement is null)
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
    /// Faces is read as a flat list in which each face is its index count followed by that many
    /// indices, and only faces with three or more indices are counted. For [3,0,1,2, 4,0,1,2,3,
    /// 2,5,6] the offset moves 0, 4, 9, 12 and the count is 2.
    /// </summary>
    private static int CountMeshFaces(IDictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
    {
        var count = 0;
        foreach (var mesh in meshesByMaterial.Values.SelectMany(meshes => meshes))
        {
            var offset = 0;
            while (offset < mesh.Faces.Count)
            {
                var faceIndexCount = mesh.Faces[offset];
                if (faceIndexCount >= 3)
                    count++;

                offset += faceIndexCount + 1;
            }
        }

        return count;
    }

    private void AddDomainMeshes(
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        FamilyInstance familyInstance,
        ElementId symbolId,
        Revit3DConversionOptions options,
        Guid version,
        Guid meshParentAssetId,
        List<DomainObject> domainMeshes)
    {
        var meshPartsByMaterial = GeometryExporter.ToPerMaterialMeshParts(meshesByMaterial, options.Document);

        // With no material parts, only a debug message is logged and the list is left unchanged,
        // giving a result with no meshes.
        if (meshPartsByMaterial.Count == 0)
        {
            logger.LogDebug(
                "No meshes to export. RootInstanceId={RootInstanceId}, SymbolId={SymbolId}.",
                familyInstance.Id.ToLong(),
                symbolId.ToLong());
            return;
        }

        // Parameters are read once and shared by the meshes of every material part.
        var allProperties = familyInstance.GetAllParameters(logger, includeTypeParameters: true);

        foreach (var meshPart in meshPartsByMaterial)
        {
            var externalProperties = GetExternalProperties(
                familyInstance,
                version,
                null);

            // The element id and version taken from the instance are overwritten with the next
            // synthetic id and a new guid for this part.
            if (externalProperties.RevitObjectBase is not null)
            {
                externalProperties.RevitObjectBase.ElementId = syntheticElementIdGenerator.Next();
                externalProperties.RevitObjectBase.Version = Guid.NewGuid();
            }

            // Each part gets its own id provider seeded with a new guid, is parented to the mesh
            // parent asset, and has no source properties.
            var domainMeshesForMaterial = DomainMeshFactory.CreateMeshes(
                new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
                meshPart.ToList(),
                options.Units.TargetUnit,
                externalProperties,
                sourceProperties: null,
                allProperties,
                meshParentAssetId,
                familyInstance.GetZalsavexDisplayName());

            domainMeshes.AddRange(domainMeshesForMaterial);
        }
    }
}
