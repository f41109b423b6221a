/*
 * Converts one Rhino object's geometry into domain objects, trying simple shapes first and meshing
 * only when none applies. The first attempt is a Zalsavex 2 Curve2, when that option is set.
 * Otherwise a point, line or polyline is tried. A null from that step sends the geometry to
 * meshing: one part with scaled vertices, base color and opacity goes to DomainMeshFactory, which
 * returns a collection of meshes. Every object produced receives ids derived from the pending
 * ZalsavexId (or a new Guid), shared metadata and its parent model before being wrapped in a
 * ConversionResult.
 */
namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

using System;
using System.Diagnostics.CodeAnalysis;
using Core;
using Core.Collections;
using Core.Conversions;
using Core.Conversions.Interfaces;
using Core.Conversions.Results;
using Core.Domain.Data.Reference;
using Core.Exceptions;
using Core.Extensions;
using Core.Models;
using Core.Models.Domain;
using Core.Options;
using Core.Utilities;
using Exporters;
using Extensions;
using Microsoft.Extensions.Logging;
using Pending;
using global::Rhino.Geometry;

/// <summary>
/// Converts an RhinoObject pending conversion to a list of DomainMesh objects that can be included in a DomainCommit
/// </summary>
/// <remarks>Instantiate this class using a dependency injection mechanism, specifically IConvertFactory</remarks>
public class RhinoObjectConverter : IObjectConverter
{
    /// <summary>
    /// Records only non-fatal problems: curves unsupported for Curve2 and failed reference-geometry
    /// exports.
    /// </summary>
    private readonly ILogger logger;

    public RhinoObjectConverter(ILogger<RhinoObjectConverter> logger)
    {
        this.logger = logger.ThrowIfNull();
    }

    /// <inheritdoc />
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RhinoObjectConversion>();
    }

    /// <inheritdoc />
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var objectConversion = (RhinoObjectConversion)pendingConversion;
        var externalProperties = objectConversion.RhinoObjectId.GetExternalProperties(objectConversion.Hash);

        // Meshing runs only when TryConvertPrimitives returns null. An exception thrown by the
        // Curve2 step is not caught here, so such curves never reach the mesh path.
        return TryConvertPrimitives(objectConversion, externalProperties)
               ?? ConvertGeometryToMeshes(objectConversion, externalProperties);
    }

    private ConversionResult? TryConvertPrimitives(RhinoObjectConversion pendingConversion, DomainExternalProperties? externalProperties)
    {
        var options = pendingConversion.ConversionOptions;
        // Curve2 takes priority; when it yields a curve, the ??= below leaves the switch
        // unevaluated.
        DomainObject? domainObject = TryConvertCurve2(pendingConversion, options, externalProperties);

        // Arm order matters because LineCurve derives from Curve in RhinoCommon. Placed after the
        // Curve arm, every line would become a polyline. Geometry that is neither a point nor a
        // curve, such as a Brep, yields null and is meshed.
        domainObject ??= pendingConversion.Geometry switch
        {
            Point rhPoint => CreateDomainPoint(rhPoint.Location.ToScaledDomainPoint(options.Units), pendingConversion, externalProperties),
            LineCurve rhLine => CreateDomainLine(rhLine.ToDomainLineEndpoints(options.Units), pendingConversion, externalProperties),
            Curve rhCurve
                => CreateDomainPolyline(rhCurve.ToDomainPolylinePoints(options.MeshingParameters, options.Units, pendingConversion.InternalId),
                                        pendingConversion,
                                        externalProperties),

            _ => null
        };

        // Null tells Convert to fall back to meshing.
        if (domainObject is null)
        {
            return null;
        }

        options.AssignParentModel(domainObject);

        return new ConversionResult(pendingConversion.OrderNumber,
                                    domainObject,
                                    pendingConversion.IsDesignAppObject,
                                    pendingConversion.ChangeType);
    }

    private ConversionResult ConvertGeometryToMeshes(RhinoObjectConversion pendingConversion, DomainExternalProperties? externalProperties)
    {
        var options = pendingConversion.ConversionOptions;
        // A Mesh is used as is; any other geometry is meshed with the options' meshing parameters.
        var rhinoMesh = pendingConversion.Geometry as Mesh ?? pendingConversion.Geometry.RhinoGeometryToMesh(options.MeshingParameters);

        // A missing mesh, or one with no vertices or no faces, throws EmptyGeometryException keyed
        // by InternalId instead of producing an empty DomainMesh.
        if (rhinoMesh is null || rhinoMesh.Vertices.Count == 0 || rhinoMesh.Faces.Count == 0)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        var scale = options.Units.ToAlmetiaScale;
        var vertices = rhinoMesh.Vertices;
        // Coordinates are scaled inside the builder callback; for example, with a scale of 0.001 a
        // vertex at (1000, 0, 500) becomes (1, 0, 0.5).
        var meshBuilder = new MeshBuilder(i => { var v = vertices[i]; return (v.X * scale, v.Y * scale, v.Z * scale); });

        // Rhino vertex indices go to the builder, which resolves them through the callback: three
        // for triangles and four for quads.
        rhinoMesh.Faces.ForEach(f =>
                                {
                                    if (f.IsTriangle)
                                    {
                                        meshBuilder.AddTriangle(f.A, f.B, f.C);
                                    }
                                    else
                                    {
                                        meshBuilder.AddQuad(f.A, f.B, f.C, f.D);
                                    }
                                });

        var baseColor = DomainMeshFactory.ToBaseColor(pendingConversion.BaseColor);
        // The whole mesh becomes a single part with one base color and one opacity taken from the
        // pending conversion.
        var part = new DomainMeshPart(meshBuilder.Vertices,
                                      meshBuilder.Faces,
                                      baseColor,
                                      pendingConversion.Opacity);

        // Without a Zalsavex id a fresh Guid is used, so re-exporting the same object then gives new
        // ids each time.
        var idProvider = new UniqueZalsavexObjectIdProvider(pendingConversion.ZalsavexId ?? Guid.NewGuid());
        
        // Export failures come back as null, so a missing reference geometry never stops the
        // meshes from being produced.
        var referenceGeometry = TryExportReferenceGeometry(pendingConversion);
        
        var meshes = DomainMeshFactory.CreateMeshes(idProvider,
                                                    [part],
                                                    options.Units.TargetUnit,
                                                    externalProperties,
                                                    pendingConversion.SourceProperties,
                                                    pendingConversion.GetProperties(),
                                                    pendingConversion.ParentObjectId,
                                                    pendingConversion.Name, 
                                                    referenceGeometry);

        // The parent model is assigned to every mesh the factory returns, not only the first.
        foreach (var mesh in meshes)
        {
            options.AssignParentModel(mesh);
        }

        return new ConversionResult(pendingConversion.OrderNumber, meshes, pendingConversion.IsDesignAppObject, pendingConversion.ChangeType);
    }
    
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Best effort")]
    private DomainReferenceGeometry? TryExportReferenceGeometry(RhinoObjectConversion objectConversion)
    {
        // Reference geometry exists only for Zalsavex 2.
        if (!objectConversion.ConversionOptions.IsZalsavex2)
        {
            return null;
        }
        
        var documentAssetId = objectConversion.ConversionOptions.DocumentAssetId;
        
        // With a non-empty document asset id, only objects whose direct parent is that document
        // asset get reference geometry. An empty id disables this filter.
        if (documentAssetId != Guid.Empty && objectConversion.ParentObjectId != documentAssetId)
        {
            return null;
        }

        try
        {
            return RhinoReferenceGeometryExporter.Export(objectConversion.Geometry,
                                                         objectConversion.ConversionOptions.Units.ToAlmetiaScale);
        }
        catch (Exception exception)
        {
            // The exception is logged with the Rhino object id and turned into null, so the mesh
            // conversion continues without reference geometry.
            logger.LogWarning(exception, "Failed to export reference geometry for Rhino object {RhinoObjectId}.", objectConversion.RhinoObjectId);
            
            return null;
        }
    }

    /// <summary>
    /// Returns null when Curve2 does not apply and a DomainCurve when conversion succeeds. It
    /// throws when Curve2 applies but the curve cannot be converted.
    /// </summary>
    private DomainCurve? TryConvertCurve2(RhinoObjectConversion pendingConversion,
                                          RhinoConversionOptions options,
                                          DomainExternalProperties? externalProperties)
    {
        // Curve2 export needs Zalsavex 2, the explicit ExportModelCurvesAsCurve2 option and curve
        // geometry; otherwise the legacy primitive paths are used.
        if (!options.IsZalsavex2 || options.CorePluginOptions?.ExportModelCurvesAsCurve2 != true
                              || pendingConversion.Geometry is not Curve rhinoCurve)
        {
            return null;
        }

        // Both the workplane at the target scale and the curve conversion must succeed; if either
        // fails, control falls through to the warning and exception.
        if (rhinoCurve.TryGetCurveWorkplane(options.Units.ToAlmetiaScale, out var workplane)
            && rhinoCurve.TryToDomainCurve(options.Units, workplane, out var domainCurve))
        {
            ApplyCommonFields(domainCurve, pendingConversion, externalProperties);

            return domainCurve;
        }

        logger.LogWarning("Curve {ObjectId} ({CurveType}) is not supported for Zalsavex 2 Curve2 export; skipping.",
              pendingConversion.RhinoObjectId,
              rhinoCurve.GetType().Name);

        // Throwing here, instead of returning null, keeps a curve that fails Curve2 export from
        // being sent as a polyline or mesh.
        throw new EmptyGeometryException(pendingConversion.InternalId);
    }

    /// <summary>
    /// The three factories set only the geometry fields and leave identity and metadata to
    /// ApplyCommonFields, so every primitive kind shares the same id and naming rules.
    /// </summary>
    private static DomainPoint CreateDomainPoint(DomainPoint3D point,
                                                 RhinoObjectConversion pendingConversion,
                                                 DomainExternalProperties? externalProperties)
    {
        var domain = new DomainPoint { X = point.X, Y = point.Y, Z = point.Z };
        ApplyCommonFields(domain, pendingConversion, externalProperties);

        return domain;
    }

    private static DomainLine CreateDomainLine((DomainPoint3D Start, DomainPoint3D End) endpoints,
                                               RhinoObjectConversion pendingConversion,
                                               DomainExternalProperties? externalProperties)
    {
        var domain = new DomainLine { Start = endpoints.Start, End = endpoints.End };
        ApplyCommonFields(domain, pendingConversion, externalProperties);

        return domain;
    }

    private static DomainPolyline CreateDomainPolyline(System.Collections.Generic.List<DomainPoint3D> points,
                                                       RhinoObjectConversion pendingConversion,
                                                       DomainExternalProperties? externalProperties)
    {
        var domain = new DomainPolyline { Points = points };
        ApplyCommonFields(domain, pendingConversion, externalProperties);

        return domain;
    }

    private static void ApplyCommonFields(DomainObject domainObject,
                                          RhinoObjectConversion pendingConversion,
                                          DomainExternalProperties? externalProperties)
    {
        // Each call builds its own provider, so without a ZalsavexId each object is given an id
        // from a new random Guid. Index 0 is used because a primitive is a single object.
        var idProvider = new UniqueZalsavexObjectIdProvider(pendingConversion.ZalsavexId ?? Guid.NewGuid());
        domainObject.ObjectId = idProvider.GetZalsavexId(0);
        domainObject.ParentObjectId = pendingConversion.ParentObjectId;
        domainObject.Properties = pendingConversion.GetProperties();
        domainObject.Unit = pendingConversion.ConversionOptions.Units.TargetUnit;
        domainObject.SourceProperties = pendingConversion.SourceProperties;
        domainObject.ExternalProperties = externalProperties;
        domainObject.Name = pendingConversion.Name;
    }
}
