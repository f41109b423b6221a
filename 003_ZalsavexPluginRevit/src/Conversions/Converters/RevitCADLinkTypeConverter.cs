/*
 * Converts a Revit CAD link type into an asset object plus mesh and curve geometry objects,
 * running on the main thread through the base class. ConvertCallback reads the ids left on the
 * link node by the previous conversion and exports meshes and curves from the related import
 * instance via ExportGeometry. It then hands both to FillMeshData and FillCurveData, which reuse
 * old ids by position, meshes first and curves after. Old ids left over are scheduled for
 * deletion, and during a Modify any geometry beyond the old id count moves into a separate Create
 * container conversion. The node's geometry list is cleared once its old ids have been read.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Revit;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit CAD link type objects.
/// </summary>
/// <param name="mainThreadDispatcher"> The dispatcher. </param>
/// <param name="logger">The logger.</param>
internal class RevitCADLinkTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitCADLinkTypeConverter> logger) : MainThreadConverterBase<RevitCADLinkTypeConversion>(mainThreadDispatcher, logger)
{
    /// <summary>
    /// Kept alongside the base's private logger because the helper methods here log directly.
    /// </summary>
    private readonly ILogger logger = logger;

    /// <summary>
    /// Beyond the exact-type check in the base, the element must really be a CADLinkType, which the
    /// cast in ConvertCallback relies on.
    /// </summary>
    protected override bool CanConvert(RevitCADLinkTypeConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is CADLinkType;

    protected override IConversionResult ConvertCallback(RevitCADLinkTypeConversion pendingConversion)
    {
        CADLinkType cadLinkType = (CADLinkType)pendingConversion.Element;
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;
        Guid parentId = pendingConversion.ZalsavexId;
        // Geometry comes from the placed import instance, not from the type, so a type without an
        // instance has nothing to export.
        ImportInstance cadLinkInstance = pendingConversion.CADLinkNode.RelatedInstance;

        if (cadLinkInstance == null)
        {
            logger.LogWarning("There is no instance for CAD link type {TypeId}.", cadLinkType.Id);
            // A type with no instance stops the conversion with an EmptyGeometryException carrying
            // the type id.
            throw new EmptyGeometryException(cadLinkType.Id.ToString());
        }

        bool isZalsavex2 = conversionOptions.IsZalsavex2;
        // The asset takes the pending conversion's ZalsavexId as its own id and the document asset
        // as parent, and the geometry objects below use that same parentId to sit under it.
        DomainThreeDModelDynamicAsset zalsavexAsset = CreateAsset(cadLinkType, pendingConversion.Version, parentId, cadLinkType.Id.ToExternalId(conversionOptions.DocumentAssetId), conversionOptions.DocumentAssetId, isZalsavex2);
        conversionOptions.AssignParentModel(zalsavexAsset);

        List<DomainObject> objectList = [zalsavexAsset];
        List<DomainObject> geometryOutsideSize = [];
        List<IPendingConversion> pendingConversions = [];

        // These are the ids of the previous run's geometry, in node order, skipping nodes with no
        // domain object; a position in this list decides which new mesh or curve reuses which id.
        List<Guid> oldGeometryIds = pendingConversion.CADLinkNode.GeometryNodes
            .Select(n => n.DomainObject?.ObjectId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();

        (IReadOnlyList<DomainMeshPart>? meshParts, List<Curve> allCurves) = ExportGeometry(pendingConversion, cadLinkType);

        int meshCount = meshParts?.Count ?? 0;
        // Ids are matched by one global index: meshes take indices 0 to meshCount-1 and curves
        // follow from meshCount.
        int overallCount = meshCount + allCurves.Count;

        // Old ids past the new total become delete conversions, for example 5 old ids with 2
        // meshes plus 1 curve delete the ids at positions 3 and 4; the parent model is set only
        // for Zalsavex2.
        for (int i = overallCount; i < oldGeometryIds.Count; i++)
        {
            pendingConversions.Add(new ZalsavexDeletedObjectConversion(oldGeometryIds[i], parentId, string.Empty, "Mesh", isAssetClear: false, isDesignAppObject: false, parentModel: isZalsavex2 ? conversionOptions.OwningModel : null));
        }

        if (meshParts is not null || allCurves.Count > 0)
        {
            // Built once and shared by all meshes and curves of this type.
            DomainExternalProperties externalProperties = GetExternalProperties(cadLinkType, pendingConversion.Version);

            if (meshParts is not null && meshParts.Count > 0)
            {
                FillMeshData(pendingConversion, cadLinkType, meshParts, meshCount, oldGeometryIds, externalProperties, objectList, geometryOutsideSize);
            }

            if (allCurves.Count > 0)
            {
                FillCurveData(pendingConversion, cadLinkType, allCurves, meshCount, oldGeometryIds, externalProperties, objectList, geometryOutsideSize);
            }
        }

        // Objects collected beyond the old id count go out as a separate container conversion with
        // change type Create, since they carry fresh ids with no earlier object to modify.
        if (geometryOutsideSize.Count > 0)
        {
            pendingConversions.Add(new GeometryContainerPendingConversion(
                cadLinkType,
                new DomainObjects(geometryOutsideSize),
                pendingConversion.CADLinkNode,
                pendingConversion.OrderNumber,
                DomainChangeType.Create,
                conversionOptions));
        }

        List<DomainArtifact>? bboxArtifacts = null;
        // Bounding box artifacts come from the instance in the publishing view, scaled by the unit
        // setting, and only when some geometry was exported.
        if (overallCount > 0)
        {
            bboxArtifacts = cadLinkInstance.get_BoundingBox(conversionOptions.PublishingView)
                .ToBoundingBoxArtifactsDomain(parentId, conversionOptions.Units.ToAlmetiaScale);
        }

        // Cleared only after oldGeometryIds was read from it above; clearing earlier would leave
        // no ids to reuse or delete.
        pendingConversion.CADLinkNode.GeometryNodes.Clear();

        return new GeometryAssetConversionResult(
            pendingConversion.OrderNumber,
            cadLinkType,
            new DomainObjects(objectList),
            pendingConversion.ChangeType,
            bboxArtifacts,
            pendingConversion.CADLinkNode,
            pendingConversions,
            conversionOptions);
    }

    /// <summary>
    /// Unlike GetExternalProperties, these external properties carry only element id and version,
    /// with no category or family type.
    /// </summary>
    private DomainThreeDModelDynamicAsset CreateAsset(CADLinkType cadLinkType, Guid version, Guid assetId, string sourceId, Guid documentAssetId, bool isZalsavex2)
    {
        var props = new DomainThreeDModelDynamicAsset
        {
            Name = cadLinkType.GetAssetName(isZalsavex2),
            ObjectId = assetId,
            ParentObjectId = documentAssetId,
            Properties = cadLinkType.GetAllParameters(logger),
            ExternalProperties = new DomainExternalProperties
            {
                RevitObjectBase = new DomainRevitObjectBaseData
                {
                    ElementId = cadLinkType.Id.ToLong(),
                    Version = version
                }
            },
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", new[] { "SubAsset" })
        };

        return props;
    }

    private void FillMeshData(
        RevitCADLinkTypeConversion pendingConversion,
        CADLinkType cadLinkType,
        IReadOnlyList<DomainMeshPart> meshParts,
        int expectedMeshCount,
        List<Guid> existingIds,
        DomainExternalProperties externalProperties,
        List<DomainObject> domainObjectsList,
        List<DomainObject> geometryOutsideSize)
    {
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;
        Guid parentId = pendingConversion.ZalsavexId;

        int count = existingIds.Count;
        // In a Modify with more meshes than old ids, the surplus is split off: with 4 old ids and
        // 6 meshes, meshes 0 to 3 keep ids 0 to 3, while meshes 4 and 5 get a fresh id provider
        // and go to geometryOutsideSize.
        if (pendingConversion.ChangeType == DomainChangeType.Modify && expectedMeshCount > count)
        {
            var changesMeshes = meshParts.Skip(count).ToList();
            meshParts = meshParts.Take(count).ToList();

            var changesDomainMeshes = ElementExporter.ToDomainMeshes(changesMeshes, cadLinkType, new UniqueZalsavexObjectIdProvider(), parentId, false, externalProperties, conversionOptions.Units, logger);
            geometryOutsideSize.AddRange(changesDomainMeshes);
        }

        // When meshes do not outnumber old ids, the provider is seeded with only the first
        // expectedMeshCount ids so the rest stay free for curves; otherwise it gets every old id.
        UniqueZalsavexObjectIdProvider uniqueZalsavexObjectIdProvider = new(expectedMeshCount >= count ? existingIds : [.. existingIds.Take(expectedMeshCount)]);
        var domainMeshes = ElementExporter.ToDomainMeshes(meshParts, cadLinkType, uniqueZalsavexObjectIdProvider, parentId, false, externalProperties, conversionOptions.Units, logger);
        domainObjectsList.AddRange(domainMeshes);

        // The logged count is expectedMeshCount, which includes any meshes split off above.
        logger.LogDebug("Exported mesh geometry for CAD link type {TypeId} ({Count} materials).", cadLinkType.Id, expectedMeshCount);
    }

    private void FillCurveData(
        RevitCADLinkTypeConversion pendingConversion,
        CADLinkType cadLinkType,
        List<Curve> curves,
        int expectedMeshCount,
        List<Guid> existingIds,
        DomainExternalProperties externalProperties,
        List<DomainObject> domainObjectsList,
        List<DomainObject> geometryOutsideSize)
    {
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;
        Guid parentId = pendingConversion.ZalsavexId;

        int count = existingIds.Count;

        // Parameters and display name are read once and shared by every curve object.
        var allParameters = cadLinkType.GetAllParameters(logger);
        string zalsavexDisplayName = cadLinkType.GetZalsavexDisplayName();
        for (int i = 0; i < curves.Count; i++)
        {
            int globalIndex = expectedMeshCount + i;
            // With 3 old ids and 2 meshes, curve 0 has global index 2 and reuses the third id,
            // while curve 1 has index 3 and gets a new Guid.
            Guid objectId = globalIndex < count ? existingIds[globalIndex] : Guid.NewGuid();

            DomainObject domainObject = curves[i].ToDomainLineOrPolyline(
                conversionOptions.Units,
                objectId,
                parentObjectId: parentId,
                properties: allParameters,
                externalProperties: externalProperties,
                name: zalsavexDisplayName);

            // Curves with new ids go to the Create container only during a Modify; for other
            // change types they stay in the main list.
            if (globalIndex >= count && pendingConversion.ChangeType == DomainChangeType.Modify)
            {
                geometryOutsideSize.Add(domainObject);
            }
            else
            {
                domainObjectsList.Add(domainObject);
            }
        }

        if (curves.Count > 0)
        {
            logger.LogDebug(
                "Exported {CurveCount} curves as separate objects for CAD link type {TypeId}.",
                curves.Count,
                cadLinkType.Id);
        }
    }

    private (IReadOnlyList<DomainMeshPart>? meshes, List<Curve> allCurves) ExportGeometry(
         RevitCADLinkTypeConversion pendingConversion,
         CADLinkType cadLinkType)
    {
        IReadOnlyList<DomainMeshPart>? meshes = null;
        List<Curve> allCurves = [];

        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;
        ElementId cadLinkTypeId = cadLinkType.Id;
        // The null-forgiving operator is backed by the null check ConvertCallback makes before
        // calling this method.
        ImportInstance cadLinkInstance = pendingConversion.CADLinkNode.RelatedInstance!;

        // A category hidden in the publishing view yields no meshes and no curves, which
        // ConvertCallback treats as no geometry.
        if (cadLinkInstance.Category.IsHidden(conversionOptions.PublishingView))
        {
            return (meshes, allCurves);
        }

        if (conversionOptions.GeometryCache.GeometryElement(cadLinkInstance) is { } geometryElement)
        {
            // The inverse of the instance's total transform brings the geometry back into the
            // link's own coordinates; the same transform goes to the mesh export so meshes and
            // curves agree.
            Transform alignmentTransform = cadLinkInstance.GetTotalTransform().Inverse;
            var aligned = geometryElement.GetTransformed(alignmentTransform);


            try
            {
                meshes = ElementExporter.Export(
                    cadLinkInstance,
                    conversionOptions.GeometryCache,
                    conversionOptions.Units,
                    conversionOptions.MeshQuality,
                    useSymbolGeometry: false,
                    externalProperties: GetExternalProperties(cadLinkType, pendingConversion.Version),
                    publishingView: conversionOptions.PublishingView,
                    logger: logger,
                    transform: alignmentTransform);
            }
            catch (EmptyGeometryException)
            {
                // An EmptyGeometryException leaves meshes null, and curve extraction still runs.
                logger.LogDebug("No mesh geometry found for CAD link type {TypeId}.", cadLinkTypeId);
            }

            try
            {
                // ExtractAllCurves builds its whole list before AddRange, so if it throws no
                // curves are added and the mesh result still stands.
                allCurves.AddRange(ExtractAllCurves(aligned, cadLinkInstance.Document, conversionOptions.PublishingView));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to export curve geometry for CAD link type {TypeId}.", cadLinkType.Id);
            }
        }
        else
        {
            logger.LogWarning("CAD link type {TypeId} has null geometry element.", cadLinkType.Id);
        }

        return (meshes, allCurves);
    }

    /// <summary>
    /// Walks the geometry depth-first with a stack: curves are collected, geometry instances are
    /// expanded into their instance geometry, and every other geometry kind is ignored. A hidden
    /// object is skipped along with everything inside it. Popping from the stack reverses each
    /// level's enumeration order, and because ids are reused by index, this order decides which old
    /// id each curve receives.
    /// </summary>
    private static List<Curve> ExtractAllCurves(GeometryElement? geometryElement, Document document, View publishingView)
    {
        geometryElement.ThrowIfNull();
        document.ThrowIfNull();

        var result = new List<Curve>();
        if (geometryElement.IsHidden(document, publishingView))
        {
            return result;
        }

        var geometryStack = new Stack<GeometryObject>();
        geometryElement.ForEach(geometryStack.Push);

        while (geometryStack.Count > 0)
        {
            GeometryObject geometryObject = geometryStack.Pop();

            if (geometryObject.IsHidden(document, publishingView))
            {
                continue;
            }

            if (geometryObject is Curve curve)
            {
                result.Add(curve);
                continue;
            }

            if (geometryObject is not GeometryInstance geometryInstance)
            {
                continue;
            }

            var instanceGeometry = geometryInstance.GetInstanceGeometry();
            if (instanceGeometry is null)
            {
                continue;
            }

            // Null entries are dropped before pushing, so the loop never pops a null.
            instanceGeometry.Where(ge => ge != null).ForEach(ge => geometryStack.Push(ge));
        }

        return result;
    }
}
