/*
 * Converts a CAD link type on the main thread into a model asset plus one domain object for each
 * exported mesh part and curve. Geometry is read from the link's related instance and moved back
 * by the inverse of that instance's transform. Objects keep ids by position from the node's
 * previous geometry nodes: meshes come first, then curves, and ids left over are queued for
 * deletion. On a Changed update, objects beyond the old count go into a separate created geometry
 * container. The node's geometry list is cleared once its ids have been read.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitCADLinkTypeConverter : MainThreadConverterBase<RevitCADLinkTypeConversion>
{
    private readonly ILogger logger;

    public RevitCADLinkTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitCADLinkTypeConverter> logger) :
        base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override bool CanConvert(RevitCADLinkTypeConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is CADLinkType;
    }

    protected override IConversionResult ConvertCallback(RevitCADLinkTypeConversion pendingConversion)
    {
        var cadLinkType = (CADLinkType)pendingConversion.Element;
        var conversionOptions = pendingConversion.ConversionOptions;
        var zalsavexId = pendingConversion.ZalsavexId;

        // With no placed instance there is no geometry to read, so the type is reported as empty
        // through EmptyGeometryException rather than yielding an asset with nothing in it.
        var instance = pendingConversion.CADLinkNode.RelatedInstance;
        if (instance is null)
        {
            logger.LogWarning("There is no instance for CAD link type {TypeId}.", cadLinkType.Id);
            throw new EmptyGeometryException(cadLinkType.Id.ToString());
        }

        var isZalsavex2 = conversionOptions.IsZalsavex2;
        var asset = CreateAsset(cadLinkType, pendingConversion.Version, zalsavexId,
            cadLinkType.Id.ToExternalId(conversionOptions.DocumentAssetId), conversionOptions.DocumentAssetId, isZalsavex2);
        conversionOptions.AssignParentModel(asset);

        // containerList always starts with the asset and becomes the main result.
        // domainObjectsList collects only the objects that end up in the separate created
        // container.
        List<DomainObject> containerList = [asset];
        var domainObjectsList = new List<DomainObject>();
        List<IPendingConversion> pendingConversionsToAdd = [];

        // Ids of the previous run's geometry, in node order; nodes with no domain object are
        // skipped. Position in this list is what links a new mesh or curve to the id it reuses.
        var existingIds = pendingConversion.CADLinkNode.GeometryNodes
            .Select(n => n.DomainObject?.ObjectId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
        var (meshParts, curves) = ExportGeometry(pendingConversion, cadLinkType);
        var meshCount = meshParts?.Count ?? 0;
        var totalNewCount = meshCount + curves.Count;

        // Surplus old ids are deleted. For example, with 5 existing ids, 2 mesh parts and 1 curve,
        // totalNewCount is 3, so the ids at indexes 3 and 4 are queued as deletions under this
        // type's id.
        for (var i = totalNewCount; i < existingIds.Count; i++)
        {
            pendingConversionsToAdd.Add(new ZalsavexDeletedObjectConversion(existingIds[i], zalsavexId, string.Empty, "Mesh", encodeMesh: false, isZalsavex2: conversionOptions.IsZalsavex2, owningModel: conversionOptions.IsZalsavex2 ? conversionOptions.OwningModel : null));
        }

        if (meshParts is not null || curves.Count > 0)
        {
            var externalProperties = GetExternalProperties(cadLinkType, pendingConversion.Version);

            if (meshParts is { Count: > 0 })
            {
                // In the parameters, containerList binds to domainObjectsList and
                // domainObjectsList binds to geometryOutsideSize. Objects that reuse an id are
                // therefore added to the asset result, and overflow objects go to the created
                // container.
                FillMeshData(pendingConversion, cadLinkType, meshParts, meshCount, existingIds, externalProperties, containerList, domainObjectsList);
            }

            if (curves.Count > 0)
            {
                FillCurveData(pendingConversion, cadLinkType, curves, meshCount, existingIds, externalProperties, containerList, domainObjectsList);
            }
        }

        if (domainObjectsList.Count > 0)
        {
            // Objects that had no previous id are sent as a separate Created container tied to the
            // same link node and order number.
            pendingConversionsToAdd.Add(new GeometryContainerPendingConversion(cadLinkType, new(domainObjectsList), pendingConversion.CADLinkNode, pendingConversion.OrderNumber, DomainChangeType.Created, conversionOptions));
        }

        // A bounding box from the instance in the publishing view is attached only when at least
        // one mesh part or curve was exported.
        var artifacts = totalNewCount > 0
            ? instance.get_BoundingBox(conversionOptions.PublishingView).ToBoundingBoxArtifactsDomain(
                zalsavexId, conversionOptions.Units.ToAlmetiaScale)
            : null;

        // This must come after existingIds is built, since the ids were read from these nodes. The
        // node goes to the result emptied.
        pendingConversion.CADLinkNode.GeometryNodes.Clear();

        return new GeometryAssetConversionResult(pendingConversion.OrderNumber, cadLinkType, new(containerList), pendingConversion.ChangeType,
            artifacts, pendingConversion.CADLinkNode, pendingConversionsToAdd, conversionOptions);
    }

    private DomainThreeDModelDynamicAsset CreateAsset(CADLinkType cadLinkType, Guid version,
        Guid assetId, string sourceId, Guid documentAssetId, bool isZalsavex2)
    {
        var domainAsset = new DomainThreeDModelDynamicAsset();
        domainAsset.Name = cadLinkType.GetAssetName(isZalsavex2);
        domainAsset.ObjectId = assetId;
        domainAsset.ParentObjectId = documentAssetId;
        domainAsset.Properties = cadLinkType.GetAllParameters(logger);
        domainAsset.ExternalProperties = new()
        {
            RevitObjectBase = new DomainRevitObjectBaseData()
            {
                ElementId = cadLinkType.Id.ToLong(),
                Version = version
            }
        };
        domainAsset.SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", "SubAsset");

        return domainAsset;
    }

    private void FillMeshData(RevitCADLinkTypeConversion pendingConversion, CADLinkType cadLinkType,
        IReadOnlyList<DomainMeshPart> meshParts, int expectedMeshCount, List<Guid> existingIds,
        DomainExternalProperties externalProperties, List<DomainObject> domainObjectsList, List<DomainObject> geometryOutsideSize)
    {
        var conversionOptions = pendingConversion.ConversionOptions;
        var zalsavexId = pendingConversion.ZalsavexId;
        var existingCount = existingIds.Count;
        var partsToConvert = meshParts;

        // Only a Changed update splits the parts. For example, with 4 existing ids and 6 parts,
        // parts 0 to 3 keep the old ids, while parts 4 and 5 are converted with a fresh id
        // provider and moved out to geometryOutsideSize.
        if (pendingConversion.ChangeType == DomainChangeType.Changed && expectedMeshCount > existingCount)
        {
            var partsOutsideSize = meshParts.Skip(existingCount).ToList();
            partsToConvert = meshParts.Take(existingCount).ToList();

            var domainGeometryOutsideSize = ElementExporter.ToDomainMeshes(partsOutsideSize, cadLinkType,
                new(), zalsavexId, false, externalProperties,
                conversionOptions.Units, logger);

            geometryOutsideSize.AddRange(domainGeometryOutsideSize);
        }

        // When there are fewer parts than old ids, only the first expectedMeshCount ids are
        // offered. For example, 2 parts against 4 ids gives ids 0 and 1, and the caller has
        // already queued ids 2 and 3 as deletions.
        var idProvider = new UniqueZalsavexObjectIdProvider(expectedMeshCount >= existingCount
            ? existingIds
            : existingIds.Take(expectedMeshCount).ToList());
        var domainMeshes = ElementExporter.ToDomainMeshes(partsToConvert, cadLinkType,
            idProvider, zalsavexId, false, externalProperties,
            conversionOptions.Units, logger);

        domainObjectsList.AddRange(domainMeshes);

        logger.LogDebug("Exported mesh geometry for CAD link type {TypeId} ({Count} materials).",
            cadLinkType.Id, expectedMeshCount);
    }

    private void FillCurveData(RevitCADLinkTypeConversion pendingConversion, CADLinkType cadLinkType,
        List<Curve> curves, int expectedMeshCount, List<Guid> existingIds,
        DomainExternalProperties externalProperties, List<DomainObject> domainObjectsList, List<DomainObject> geometryOutsideSize)
    {
        var conversionOptions = pendingConversion.ConversionOptions;
        var zalsavexId = pendingConversion.ZalsavexId;
        var existingCount = existingIds.Count;
        var parameters = cadLinkType.GetAllParameters(logger);
        var displayName = cadLinkType.GetZalsavexDisplayName();

        for (var i = 0; i < curves.Count; i++)
        {
            // Curves are indexed after all mesh parts. For example, with 3 mesh parts, 5 existing
            // ids and 4 curves, curves 0 and 1 reuse existingIds[3] and [4], while curves 2 and 3
            // get new Guids.
            var objectIndex = expectedMeshCount + i;
            var objectId = objectIndex < existingCount
                ? existingIds[objectIndex]
                : Guid.NewGuid();

            var curveObject = curves[i].ToDomainLineOrPolyline(conversionOptions.Units, objectId,
                zalsavexId, parameters, externalProperties, displayName);

            // A new id counts as overflow only on a Changed update; on any other change type every
            // curve stays in the main list.
            if (objectIndex >= existingCount && pendingConversion.ChangeType == DomainChangeType.Changed)
            {
                geometryOutsideSize.Add(curveObject);
            }
            else
            {
                domainObjectsList.Add(curveObject);
            }
        }

        if (curves.Count > 0)
        {
            logger.LogDebug("Exported {CurveCount} curves as separate objects for CAD link type {TypeId}.",
                curves.Count, cadLinkType.Id);
        }
    }

    private (IReadOnlyList<DomainMeshPart>? MeshParts, List<Curve> Curves) ExportGeometry(
        RevitCADLinkTypeConversion pendingConversion, CADLinkType cadLinkType)
    {
        IReadOnlyList<DomainMeshPart>? meshParts = null;
        var curves = new List<Curve>();

        var conversionOptions = pendingConversion.ConversionOptions;
        var cadLinkTypeId = cadLinkType.Id;
        var instance = pendingConversion.CADLinkNode.RelatedInstance;

        // The caller has already thrown when the instance is null. If the instance's category is
        // hidden in the publishing view, both the mesh and curve exports are skipped and (null,
        // empty) is returned.
        if (!instance!.Category.IsHidden(conversionOptions.PublishingView))
        {
            var geometryElement = conversionOptions.GeometryCache.GeometryElement(instance);

            if (geometryElement is not null)
            {
                // Mesh parts and curves are both expressed without the instance's placement, so
                // the exported geometry does not depend on where the link is placed.
                var inverseTransform = instance.GetTotalTransform().Inverse;
                var inversedGeometryElement = geometryElement.GetTransformed(inverseTransform);

                try
                {
                    meshParts = ElementExporter.Export(instance, conversionOptions.GeometryCache,
                        conversionOptions.Units, conversionOptions.MeshQuality, false,
                        GetExternalProperties(cadLinkType, pendingConversion.Version),
                        conversionOptions.PublishingView,
                        logger, inverseTransform);
                }
                catch (EmptyGeometryException)
                {
                    // Missing mesh geometry is not fatal: meshParts stays null and curve export
                    // still runs.
                    logger.LogDebug("No mesh geometry found for CAD link type {TypeId}.", cadLinkTypeId);
                }

                // Export curves (lines, polylines, arcs, etc.) as separate objects
                try
                {
                    // ExtractAllCurves either returns a complete list or throws, so any failure
                    // that is caught leaves curves empty rather than partly filled.
                    curves.AddRange(ExtractAllCurves(inversedGeometryElement, instance.Document,
                        conversionOptions.PublishingView));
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
        }

        return (meshParts, curves);
    }

    private static List<Curve> ExtractAllCurves(GeometryElement geometryElement, Autodesk.Revit.DB.Document document,
        View publishingView)
    {
        geometryElement.ThrowIfNull();
        document.ThrowIfNull();

        var curves = new List<Curve>();
        if (geometryElement.IsHidden(document, publishingView))
        {
            return curves;
        }

        // Nested geometry is walked with an explicit stack instead of recursion. Because of
        // popping, the curves come out in reverse of the enumeration order, and their later ids
        // depend on that position.
        var geometryStack = new Stack<GeometryObject>();
        geometryElement.ForEach(geometryStack.Push);

        while (geometryStack.Count > 0)
        {
            var geometryObject = geometryStack.Pop();
            if (geometryObject.IsHidden(document, publishingView))
            {
                continue;
            }

            if (geometryObject is Curve curve)
            {
                curves.Add(curve);
            }
            else if (geometryObject is GeometryInstance geometryInstance)
            {
                // Only curves are collected; solids and other objects are ignored. Each nested
                // instance's geometry is expanded in place, and null entries are dropped before
                // they are pushed.
                var instanceGeometry = geometryInstance.GetInstanceGeometry();
                if (instanceGeometry is not null)
                {
                    instanceGeometry.Where(ge => ge is not null).ToList().ForEach(geometryStack.Push);
                }
            }
        }

        return curves;
    }
}
