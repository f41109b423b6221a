using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal static class ElementExporter
{
    public static IReadOnlyList<DomainMesh> Export(this Element element, Guid objectId, Guid parentObjectId, GeometryElementCache cache, UnitSettings units, double meshQuality, bool useSymbolGeometry, DomainExternalProperties externalProperties, View? publishingView, ILogger logger, Transform? transform = null, bool exportProperties = true)
    {
        // Parts are produced without ids; the provider created next assigns them from objectId
        // when the meshes are built.
        var parts = Export(element, cache, units, meshQuality, useSymbolGeometry, externalProperties, publishingView, logger, transform);
        var zalsavexIdProvider = new UniqueZalsavexObjectIdProvider(objectId);
        return parts.ToDomainMeshes(element, zalsavexIdProvider, parentObjectId, exportProperties, externalProperties, units, logger);
    }

    public static IReadOnlyList<DomainMeshPart> Export(this Element element, GeometryElementCache cache, UnitSettings units, double meshQuality, bool useSymbolGeometry, DomainExternalProperties externalProperties, View? publishingView, ILogger logger, Transform? transform = null)
    {
        element.ThrowIfNull("element");
        cache.ThrowIfNull("cache");
        externalProperties.ThrowIfNull("externalProperties");

        GeometryElement? geometryElement;
        try
        {
            geometryElement = cache.GeometryElement(element);
            // The transform is applied to the value returned by the cache and is never stored
            // back, so later lookups of the same element get untransformed geometry.
            geometryElement = transform is null ? geometryElement : geometryElement?.GetTransformed(transform);
            // This catches both a null result from the cache and a null result from
            // GetTransformed.
            if (geometryElement is null)
            {
                // This exception is not an SEHException, so the catch below lets it pass
                // unchanged.
                throw new EmptyGeometryException(element.Id.ToString());
            }
        }
        catch (SEHException ex)
        {
            // The fault is logged as a warning and then turned into EmptyGeometryException, so the
            // caller skips this element like any element without geometry.
            logger.LogWarning(ex, "SEHException occurred when accessing geometry for Element {ElementId}. This may indicate corrupted geometry data or multiple document access. Skipping conversion.", element.Id);
            throw new EmptyGeometryException(element.Id.ToString());
        }

        // The layered material id is read before meshing and is passed into the part export.
        var layeredMaterialId = element.GetLayeredMaterialId();

        try
        {
            var parts = geometryElement.ExportToMeshParts(
                units,
                meshQuality,
                useSymbolGeometry,
                element.Document,
                publishingView,
                layeredMaterialId,
                element is FamilySymbol || element is CADLinkType);
            // A null part list is treated the same as missing geometry.
            return parts ?? throw new EmptyGeometryException(element.Id.ToString());
        }
        catch (SEHException ex)
        {
            logger.LogWarning(ex, "SEHException occurred during mesh export for Element {ElementId}. This may indicate geometry processing conflicts. Skipping conversion.", element.Id);
            throw new EmptyGeometryException(element.Id.ToString());
        }
    }

    public static IReadOnlyList<DomainMesh> ToDomainMeshes(this IReadOnlyList<DomainMeshPart> parts, Element element, UniqueZalsavexObjectIdProvider zalsavexIdProvider, Guid parentObjectId, bool exportProperties, DomainExternalProperties externalProperties, UnitSettings units, ILogger logger, DomainSourceProperties? sourceProperties = null, DomainReferenceGeometry? referenceGeometry = null)
        => DomainMeshFactory.CreateMeshes(zalsavexIdProvider, parts, units.TargetUnit, externalProperties, sourceProperties, exportProperties ? element.GetAllParameters(logger, true) : null, parentObjectId, element.GetZalsavexDisplayName(), referenceGeometry);
}
