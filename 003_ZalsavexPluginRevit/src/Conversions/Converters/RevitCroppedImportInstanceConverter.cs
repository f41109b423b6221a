/*
 * Converts a Revit ImportInstance, a placed CAD import, into domain meshes and curves limited to a
 * section box. ConvertCallback resolves the instance's CADLinkType and builds the section-box
 * planes. It tests the instance's bounding box against those planes and, depending on the result,
 * exports the geometry whole, clips it to the planes, or rejects the instance. The mesh and curve
 * steps each catch and log their own exceptions, so one failing does not discard the other's
 * output. Every output object gets a freshly stamped synthetic element id and version.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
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

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// The syntheticElementIdGenerator supplies a new id for every mesh batch and every curve this
/// converter emits.
/// </summary>
internal class RevitCroppedImportInstanceConverter(
    RevitSyntheticElementIdGenerator syntheticElementIdGenerator,
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitCroppedImportInstanceConverter> logger
) : MainThreadConverterBase<RevitCroppedInstanceConversion>(mainThreadDispatcher, logger)
{
    /// <summary>
    /// The cast to ImportInstance in ConvertCallback relies on this check having passed.
    /// </summary>
    protected override bool CanConvert(RevitCroppedInstanceConversion pendingConversion)
        => base.CanConvert(pendingConversion) && pendingConversion.Element is ImportInstance;

    protected override IConversionResult ConvertCallback(RevitCroppedInstanceConversion pendingConversion)
    {
        var importInstance = (ImportInstance)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // Geometry is fetched at the publishing view's detail level.
        var geometryOptions = new Autodesk.Revit.DB.Options
        {
            DetailLevel = options.PublishingView.DetailLevel,
        };

        // A missing element or one of another type both end here, reporting the numeric id.
        var cadLinkType = options.Document.GetElement(pendingConversion.ReferencedElementId) as CADLinkType
                          ?? throw new ConversionException($"Failed to resolve CADLinkType by id={pendingConversion.ReferencedElementId.ToLong()}.");

        // The planes are built once and shared by classification and by both cut paths.
        var sectionPlanes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(pendingConversion.SectionBox);
        var classification = ClassifyImportInstance(importInstance, sectionPlanes);

        // Rejecting here avoids fetching geometry for an instance wholly outside the box.
        if (classification == AxisAlignedBoundsSectionClassification.Outside)
        {
            throw new EmptyGeometryException(importInstance.Id.ToString());
        }

        var geometry = importInstance.get_Geometry(geometryOptions)
                       ?? throw new EmptyGeometryException(importInstance.Id.ToString());

        var domainObjects = new List<DomainObject>();

        // Only Inside skips clipping; every other classification, including the null-bounds
        // fallback, takes the cut path.
        if (classification == AxisAlignedBoundsSectionClassification.Inside)
        {
            // Meshes are added before curves, so mesh objects come first in the result.
            TryAddInsideMesh(geometry, importInstance, cadLinkType, options, pendingConversion.Version, domainObjects);
            TryAddInsideCurves(geometry, importInstance, cadLinkType, options, pendingConversion.Version, domainObjects);
        }
        else
        {
            TryAddCutMesh(geometry, importInstance, cadLinkType, options, pendingConversion.Version, sectionPlanes, domainObjects);
            TryAddCutCurves(geometry, importInstance, cadLinkType, options, pendingConversion.Version, sectionPlanes, domainObjects);
        }

        // This also covers both steps failing, since their exceptions are only logged.
        if (domainObjects.Count == 0)
        {
            throw new EmptyGeometryException(importInstance.Id.ToString());
        }

        // Each object is assigned its parent model before being wrapped into the composite.
        domainObjects.ForEach(options.AssignParentModel);
        var compositeGeometry = new DomainObjects(domainObjects);
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            importInstance,
            compositeGeometry,
            pendingConversion.ChangeType
        );
    }

    private void TryAddInsideMesh(
        GeometryElement geometry,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version,
        List<DomainObject> domainObjects
    )
    {
        try
        {
            var meshParts = GeometryExporter.ExportToMeshParts(
                geometry,
                options.Units,
                options.MeshQuality,
                false,
                importInstance.Document,
                options.PublishingView, null, false
            );

            // A null or empty export adds nothing and logs nothing.
            if (meshParts == null || meshParts.Count == 0)
            {
                return;
            }

            domainObjects.AddRange(CreateDomainMeshes(meshParts, importInstance, cadLinkType, options, version));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to export inside CAD mesh geometry. InstanceId={InstanceId}.", importInstance.Id.ToLong());
        }
    }

    private void TryAddCutMesh(
        GeometryElement geometry,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version,
        IReadOnlyList<Plane> sectionPlanes,
        List<DomainObject> domainObjects
    )
    {
        try
        {
            // CollectCroppedMeshes fills this map, grouping the clipped meshes by material id,
            // starting from the identity transform.
            var meshesByMaterial = new Dictionary<ElementId, List<MeshGeometry>>();
            RevitCroppedGeometryExporter.CollectCroppedMeshes(
                geometry,
                Transform.Identity,
                sectionPlanes,
                options.Units,
                options.MeshQuality,
                meshesByMaterial
            );

            // Nothing survived clipping, so there is nothing to convert.
            if (meshesByMaterial.Count == 0)
            {
                return;
            }

            // Conversion to mesh parts can still yield none, which is checked separately.
            var meshParts = GeometryExporter.ToMeshParts(meshesByMaterial, importInstance.Document);
            if (meshParts.Count == 0)
            {
                return;
            }

            domainObjects.AddRange(CreateDomainMeshes(meshParts, importInstance, cadLinkType, options, version));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to export cut CAD mesh geometry. InstanceId={InstanceId}.", importInstance.Id.ToLong());
        }
    }

    private void TryAddInsideCurves(
        GeometryElement geometry,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version,
        List<DomainObject> domainObjects
    )
    {
        try
        {
            // Each curve becomes its own domain object, so an exception partway through keeps the
            // curves already added.
            foreach (var curve in RevitCroppedGeometryExporter.ExtractAllCurves(
                         geometry,
                         importInstance.Document,
                         options.PublishingView
                     ))
            {
                domainObjects.Add(CreateDomainCurve(curve, importInstance, cadLinkType, options, version));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to export inside CAD curve geometry. InstanceId={InstanceId}.", importInstance.Id.ToLong());
        }
    }

    private void TryAddCutCurves(
        GeometryElement geometry,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version,
        IReadOnlyList<Plane> sectionPlanes,
        List<DomainObject> domainObjects
    )
    {
        try
        {
            var allCurves = RevitCroppedGeometryExporter.ExtractAllCurves(
                geometry,
                importInstance.Document,
                options.PublishingView
            );

            // Curves are clipped against the same planes, using the application's
            // ShortCurveTolerance as the tolerance.
            var croppedCurves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(
                allCurves,
                sectionPlanes,
                importInstance.Document.Application.ShortCurveTolerance
            );

            // Unlike the inside path, curves are only added after the whole crop has completed.
            foreach (var curve in croppedCurves)
            {
                domainObjects.Add(CreateDomainCurve(curve, importInstance, cadLinkType, options, version));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to export cut CAD curve geometry. InstanceId={InstanceId}.", importInstance.Id.ToLong());
        }
    }

    private IReadOnlyList<DomainMesh> CreateDomainMeshes(
        IReadOnlyList<DomainMeshPart> meshParts,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version
    )
    {
        // Properties come from the CADLinkType rather than the instance. When they carry a
        // RevitObjectBase, its ElementId and Version are replaced so the output does not reuse the
        // link type's identity. This happens once per call, so all mesh parts passed together
        // receive one synthetic id.
        var externalProperties = GetExternalProperties(cadLinkType, version, null);
        if (externalProperties.RevitObjectBase != null)
        {
            externalProperties.RevitObjectBase.ElementId = syntheticElementIdGenerator.Next();
            externalProperties.RevitObjectBase.Version = Guid.NewGuid();
        }

        // A new id provider, seeded with a fresh Guid, is created for each batch of meshes.
        return DomainMeshFactory.CreateMeshes(
            new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
            meshParts,
            options.Units.TargetUnit,
            externalProperties,
            null,
            importInstance.GetAllParameters(logger, true),
            options.DocumentAssetId,
            importInstance.GetZalsavexDisplayName()
        );
    }

    private DomainObject CreateDomainCurve(
        Curve curve,
        ImportInstance importInstance,
        CADLinkType cadLinkType,
        Revit3DConversionOptions options,
        Guid version
    )
    {
        // This runs for each curve, so two curves from one instance receive two different
        // synthetic ids and versions.
        var externalProperties = GetExternalProperties(cadLinkType, version, null);
        if (externalProperties.RevitObjectBase != null)
        {
            externalProperties.RevitObjectBase.ElementId = syntheticElementIdGenerator.Next();
            externalProperties.RevitObjectBase.Version = Guid.NewGuid();
        }

        // Each curve's domain object gets a new Guid, plus the instance's parameters and display
        // name.
        return curve.ToDomainLineOrPolyline(
            options.Units,
            Guid.NewGuid(),
            options.DocumentAssetId,
            importInstance.GetAllParameters(logger, true),
            externalProperties,
            importInstance.GetZalsavexDisplayName()
        );
    }

    private static AxisAlignedBoundsSectionClassification ClassifyImportInstance(
        ImportInstance importInstance,
        IReadOnlyList<Plane> sectionPlanes
    )
    {
        // A null view asks for the model bounding box.
        var bounds = importInstance.get_BoundingBox(null);
        if (bounds == null)
        {
            // When there are no bounds the instance cannot be tested, so it falls back to Cut. The
            // clipping path then decides, instead of the instance being discarded.
            return AxisAlignedBoundsSectionClassification.Cut;
        }

        // The box's corners are enumerated and reduced to a min/max pair. The test therefore uses
        // the axis-aligned box enclosing those corners.
        var (boundsMin, boundsMax) = RevitCroppedGeometryExporter.ComputeAxisAlignedBounds(
            RevitCroppedGeometryExporter.EnumerateBoundingBoxWorldCorners(bounds)
        );

        return RevitCroppedGeometryExporter.ClassifyAxisAlignedBoundsAgainstSectionBox(
            boundsMin,
            boundsMax,
            sectionPlanes
        );
    }
}
