/*
 * Converts a general Rhino object into domain objects, first trying a primitive (a Curve2 curve,
 * point, line or polyline) and otherwise building meshes. Each path fills ids, parent, properties,
 * unit, name and external properties. The options assign the parent model to each produced object
 * before it is wrapped in a ConversionResult. Curve2 is tried before the other primitives, and
 * when its settings apply, an unsupported curve throws instead of falling through. The mesh path
 * scales vertices to the target scale, adds triangle and quad faces, and may attach reference
 * geometry; failures to export that geometry are logged and ignored.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Conversions.Exporters;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Rhino.Geometry;
using DomainPoint = Zalsavex.Plugin.Core.Models.Domain.DomainPoint;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

/// <summary>
/// Represents a converter responsible for converting pending object conversions into domain objects.
/// </summary>
public class RhinoObjectConverter : IObjectConverter
{
    /// <summary>
    /// Used for warnings about skipped Curve2 curves and failed reference-geometry exports.
    /// </summary>
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RhinoObjectConverter"/> class.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public RhinoObjectConverter(ILogger<RhinoObjectConverter> logger)
        => this.logger = logger.ThrowIfNull(nameof(logger));

    /// <summary>
    /// Determines whether the specified pending conversion can be converted.
    /// </summary>
    /// <param name="pendingConversion">Pending conversion.</param>
    /// <returns><c>true</c> if the conversion can be converted; otherwise, <c>false</c>.</returns>
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull(nameof(pendingConversion));
        return pendingConversion.IsType<RhinoObjectConversion>();
    }

    /// <summary>
    /// Converts the pending conversion object into a domain object, raising an exception if not possible.
    /// </summary>
    /// <param name="pendingConversion">Pending conversion.</param>
    /// <returns>Conversion result.</returns>
    /// <exception cref="EmptyGeometryException"></exception>
    /// <exception cref="NotSupportedException"></exception>
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var objectConversion = (RhinoObjectConversion)pendingConversion;
        // External properties are computed once and shared by whichever path produces the result.
        var externalProperties = objectConversion.RhinoObjectId.GetExternalProperties(objectConversion.Hash);

        // The primitive path returns null when it does not apply, which hands the geometry to the
        // mesh path. Exceptions from the primitive path, such as the Curve2 rejection, propagate
        // and skip meshing.
        return TryConvertPrimitives(objectConversion, externalProperties)
            ?? ConvertGeometryToMeshes(objectConversion, externalProperties);
    }

    private ConversionResult? TryConvertPrimitives(RhinoObjectConversion pendingConversion, DomainExternalProperties externalProperties)
    {
        var options = pendingConversion.ConversionOptions;
        // The order of the arms matters. In RhinoCommon, LineCurve derives from Curve, so the
        // LineCurve arm must come before the general Curve arm; otherwise every line would become
        // a polyline.
        DomainObject? domainObject = (DomainObject?)TryConvertCurve2(pendingConversion, options, externalProperties)
            ?? pendingConversion.Geometry switch
            {
                Point rhinoPoint => CreateDomainPoint(rhinoPoint.Location.ToScaledDomainPoint(options.Units), pendingConversion, externalProperties),
                LineCurve rhinoLineCurve => CreateDomainLine(rhinoLineCurve.ToDomainLineEndpoints(options.Units), pendingConversion, externalProperties),
                Curve rhinoCurve => CreateDomainPolyline(rhinoCurve.ToDomainPolylinePoints(
                    options.MeshingParameters,
                    options.Units,
                    pendingConversion.InternalId), pendingConversion, externalProperties),
                _ => null
            };

        // Any geometry that no arm matches, such as a mesh or a Brep, ends up here and goes on to
        // mesh conversion.
        if (domainObject is null)
        {
            return null;
        }

        options.AssignParentModel(domainObject);

        return new ConversionResult(
            orderNumber: pendingConversion.OrderNumber,
            objects: new Core.Collections.DomainObjects(domainObject),
            isDesignAppObject: pendingConversion.IsDesignAppObject,
            changeType: pendingConversion.ChangeType);
    }

    private ConversionResult ConvertGeometryToMeshes(RhinoObjectConversion pendingConversion, DomainExternalProperties externalProperties)
    {
        var options = pendingConversion.ConversionOptions;
        // A geometry that is already a Mesh is used as is; anything else is meshed with the
        // options' meshing parameters.
        var mesh = pendingConversion.Geometry as Mesh ?? pendingConversion.Geometry.RhinoGeometryToMesh(options.MeshingParameters);
        // A failed meshing and a mesh with no vertices or no faces are both reported as empty
        // geometry under the object's internal id.
        if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        // Scaling is applied as each vertex is read, so the Rhino mesh itself is not changed. With
        // a scale of 0.001, the vertex (1000, 2000, 0) becomes (1, 2, 0).
        double scale = options.Units.ToAlmetiaScale;
        var verticesCollection = mesh.Vertices;
        // The builder gets a callback that fetches a vertex by index and returns its scaled
        // coordinates, not a prepared vertex list.
        var meshBuilder = new MeshBuilder(i =>
        {
            var v = verticesCollection[i];
            return (v.X * scale, v.Y * scale, v.Z * scale);
        });

        mesh.Faces.ForEach(f =>
        {
            // Faces flagged as triangles pass three indices and all others pass four, so quads
            // keep their fourth vertex D.
            if (f.IsTriangle)
            {
                meshBuilder.AddTriangle(f.A, f.B, f.C);
            }
            else
            {
                meshBuilder.AddQuad(f.A, f.B, f.C, f.D);
            }
        });

        // The whole mesh becomes a single part carrying the object's base color and opacity.
        var baseColor = pendingConversion.BaseColor.ToBaseColor();
        var part = new DomainMeshPart(
            meshBuilder.Vertices,
            meshBuilder.Faces,
            baseColor,
            pendingConversion.Opacity);

        // Without a Zalsavex id, the provider is seeded with a new Guid, so the ids differ between
        // exports. The factory returns a collection, so the single part may yield several meshes.
        var domainComponents = DomainMeshFactory.CreateMeshes(
            new UniqueZalsavexObjectIdProvider(pendingConversion.ZalsavexId ?? Guid.NewGuid()),
            new[] { part },
            options.Units.TargetUnit,
            externalProperties,
            pendingConversion.SourceProperties,
            pendingConversion.GetProperties(),
            pendingConversion.ParentObjectId,
            pendingConversion.Name,
            TryExportReferenceGeometry(pendingConversion));

        // Every mesh from the factory gets the parent model, not just the first.
        foreach (DomainMesh domainComponent in domainComponents)
        {
            options.AssignParentModel(domainComponent);
        }

        return new ConversionResult(
            orderNumber: pendingConversion.OrderNumber,
            objects: new Core.Collections.DomainObjects(domainComponents),
            isDesignAppObject: pendingConversion.IsDesignAppObject,
            changeType: pendingConversion.ChangeType);
    }

    // Reference geometry is only exported for objects parented to the document asset.
    private Core.Domain.Data.Reference.DomainReferenceGeometry? TryExportReferenceGeometry(RhinoObjectConversion objectConversion)
    {
        // Outside Zalsavex 2 no reference geometry is produced at all.
        if (!objectConversion.ConversionOptions.IsZalsavex2)
        {
            return null;
        }

        Guid documentAssetId = objectConversion.ConversionOptions.DocumentAssetId;
        // When DocumentAssetId is empty, the parent check is skipped and every object qualifies.
        if (documentAssetId != Guid.Empty && objectConversion.ParentObjectId != documentAssetId)
        {
            return null;
        }

        // Any exception from the exporter is logged with the Rhino object id and swallowed, so the
        // mesh is still produced without reference geometry.
        try
        {
            return RhinoReferenceGeometryExporter.Export(
                objectConversion.Geometry,
                objectConversion.ConversionOptions.Units.ToAlmetiaScale);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to export reference geometry for Rhino object {RhinoObjectId}.",
                objectConversion.RhinoObjectId);
            return null;
        }
    }

    private DomainCurve? TryConvertCurve2(
        RhinoObjectConversion pendingConversion,
        RhinoConversionOptions options,
        DomainExternalProperties externalProperties)
    {
        // Curve2 applies only under Zalsavex 2, with ExportModelCurvesAsCurve2 explicitly set to
        // true, and only to Curve geometry.
        if (!options.IsZalsavex2 || options.CorePluginOptions?.ExportModelCurvesAsCurve2 != true
            || pendingConversion.Geometry is not Curve rhinoCurve)
        {
            return null;
        }

        // Both steps must succeed: the workplane is derived first and is then used to build the
        // domain curve.
        if (rhinoCurve.TryGetCurveWorkplane(options.Units.ToAlmetiaScale, out DomainWorkplane workplane)
            && rhinoCurve.TryToDomainCurve(options.Units, workplane, out DomainCurve domainCurve))
        {
            ApplyCommonFields(domainCurve, pendingConversion, externalProperties);
            return domainCurve;
        }

        // Under Curve2 settings, an unsupported curve is logged and then rejected, rather than
        // falling back to polyline export.
        logger.LogWarning(
            "Curve {ObjectId} ({CurveType}) is not supported for Zalsavex 2 Curve2 export; skipping.",
            pendingConversion.RhinoObjectId,
            rhinoCurve.GetType().Name);

        throw new EmptyGeometryException(pendingConversion.InternalId);
    }

    /// <summary>
    /// The incoming coordinates are already scaled and are copied field by field into the domain
    /// point.
    /// </summary>
    private static DomainPoint CreateDomainPoint(
        DomainPoint3D point,
        RhinoObjectConversion pendingConversion,
        DomainExternalProperties externalProperties)
    {
        var domainPoint = new DomainPoint
        {
            X = point.X,
            Y = point.Y,
            Z = point.Z
        };

        ApplyCommonFields(domainPoint, pendingConversion, externalProperties);
        return domainPoint;
    }

    private static DomainLine CreateDomainLine(
        (DomainPoint3D Start, DomainPoint3D End) endpoints,
        RhinoObjectConversion pendingConversion,
        DomainExternalProperties externalProperties)
    {
        var domainLine = new DomainLine
        {
            Start = endpoints.Start,
            End = endpoints.End
        };

        ApplyCommonFields(domainLine, pendingConversion, externalProperties);
        return domainLine;
    }

    private static DomainPolyline CreateDomainPolyline(
        List<DomainPoint3D> points,
        RhinoObjectConversion pendingConversion,
        DomainExternalProperties externalProperties)
    {
        var domainPolyline = new DomainPolyline
        {
            Points = points
        };

        ApplyCommonFields(domainPolyline, pendingConversion, externalProperties);
        return domainPolyline;
    }

    private static void ApplyCommonFields(
        DomainObject domainObject,
        RhinoObjectConversion pendingConversion,
        DomainExternalProperties externalProperties)
    {
        // Without a Zalsavex id a random Guid seeds the provider, so the resulting object id is not
        // stable across exports.
        var idProvider = new UniqueZalsavexObjectIdProvider(pendingConversion.ZalsavexId ?? Guid.NewGuid());

        // Each call builds a fresh provider and takes one id from it, so objects converted from
        // the same Zalsavex id get the id produced by the same seed.
        domainObject.ObjectId = idProvider.GetZalsavexId();
        domainObject.ParentObjectId = pendingConversion.ParentObjectId;
        domainObject.Properties = pendingConversion.GetProperties();
        // The target unit is recorded because the coordinates were already scaled into it.
        domainObject.Unit = pendingConversion.ConversionOptions.Units.TargetUnit;
        domainObject.SourceProperties = pendingConversion.SourceProperties;
        domainObject.ExternalProperties = externalProperties;
        domainObject.Name = pendingConversion.Name;
    }
}
