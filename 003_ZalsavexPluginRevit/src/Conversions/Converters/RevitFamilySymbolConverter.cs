/*
 * Converts a Revit family symbol into a geometry asset, together with its meshes, curves and
 * cleanup work, running on the main thread through the base converter. ConvertCallback exports
 * meshes and symbolic curves and builds the asset with parameters, metadata and a preview
 * thumbnail. It then compares the new mesh count with the mesh ids already recorded on the symbol
 * node: surplus old ids become delete conversions, and on a modify the extra meshes are queued as
 * a separate create. Without meshes, older targets get standalone line objects, while Zalsavex 2
 * targets always get a DomainCurves object whose curves carry derived workplanes. The symbol
 * node's geometry list is cleared only after its ids have been read.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit FamilySymbol to Zalsavex UniversalGeometryAsset.
/// </summary>
/// <param name="mainThreadDispatcher">The main thread dispatcher.</param>
internal class RevitFamilySymbolConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitFamilySymbolConverter> logger) : MainThreadConverterBase<RevitFamilySymbolConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    /// <inheritdoc />
    protected override bool CanConvert(RevitFamilySymbolConversion pendingConversion)
        => base.CanConvert(pendingConversion) &&
           pendingConversion.Element is FamilySymbol;

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitFamilySymbolConversion pendingConversion)
    {
        // The cast depends on CanConvert having accepted a FamilySymbol.
        var familySymbol = (FamilySymbol)pendingConversion.Element;
        var symbolNode = pendingConversion.SymbolNode;
        var options = pendingConversion.ConversionOptions;
        // The node's FamilySymbol becomes the result's source element, and its id is stored as the
        // asset's ElementId. The converted element's id goes into GeometrySymbolId.
        var realSymbol = pendingConversion.SymbolNode.FamilySymbol;
        var isZalsavex2 = options.IsZalsavex2;

        // Meshes and symbolic curves are exported for the publishing view.
        var meshAndCurves = GeometryExporter.ExportMeshAndCurves(
            familySymbol, options.GeometryCache, options.Units, options.MeshQuality, true, options.PublishingView, logger);
        var meshParts = meshAndCurves.Parts;
        var localCurves = meshAndCurves.AllCurves;

        var domainAsset = CreateAsset(
            familySymbol,
            pendingConversion.Version,
            pendingConversion.ZalsavexId,
            realSymbol.Id,
            familySymbol.Id,
            familySymbol.Id.ToExternalId(options.DocumentAssetId),
            options.DocumentAssetId,
            isZalsavex2);

        // Reference geometry is attached only for Zalsavex 2 targets, using the same exporter and
        // caches that instance conversion uses.
        if (isZalsavex2)
        {
            var scale = options.Units.ToAlmetiaScale;
            domainAsset.ReferenceGeometry = RevitFamilySymbolReferenceExporter.Export(
                familySymbol,
                options.FamilySymbolReferenceCache,
                options.GeometryCache,
                scale,
                logger);
        }

        options.AssignParentModel(domainAsset);

        var domainObjectsList = new List<DomainObject> { domainAsset };
        // Bounding-box artifacts are built only when at least one mesh part exists; otherwise the
        // result receives null.
        var refreshArtifacts = meshParts is { Count: > 0 }
            ? familySymbol.get_BoundingBox(options.PublishingView).ToBoundingBoxArtifactsDomain(
                pendingConversion.ZalsavexId, options.Units.ToAlmetiaScale)
            : null;
        var pendingConversions = new List<IPendingConversion>();

        // A null part list counts as zero meshes, so the loop below schedules every previously
        // recorded mesh id for deletion.
        var expectedMeshCount = meshParts?.Count ?? 0;
        // Nodes without a domain object are skipped, so the indexes used below refer to this
        // filtered list, not to GeometryNodes.
        var existingMeshIds = symbolNode.GeometryNodes
            .Select(n => n.DomainObject?.ObjectId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
        // Recorded ids beyond the new mesh count are deleted. For example, 5 recorded ids and 3
        // new parts delete existingMeshIds[3] and [4], while 3 ids and 5 parts run no iterations.
        for (var i = expectedMeshCount; i < existingMeshIds.Count; i++)
        {
            // Each deletion is typed as a mesh, and it names the owning model as parent only for
            // Zalsavex 2.
            pendingConversions.Add(new ZalsavexDeletedObjectConversion(
                existingMeshIds[i], pendingConversion.ZalsavexId,
                string.Empty, "Mesh",
                isAssetClear: false,
                isDesignAppObject: false,
                parentModel: isZalsavex2 ? options.OwningModel : null));
        }

        // Without meshes, pre-Zalsavex 2 targets fall back to standalone line or polyline objects
        // built from the symbolic curves. Zalsavex 2 targets instead get the curves as a DomainCurves
        // object below.
        if (meshParts is { Count: > 0 })
        {
            FillMeshData(
                pendingConversion, familySymbol, meshParts,
                expectedMeshCount, existingMeshIds,
                domainObjectsList, pendingConversions);
        }
        else if (!isZalsavex2)
        {
            // This runs only when there are no mesh parts and the target is not Zalsavex 2.
            // AddRange enumerates the iterator immediately.
            domainObjectsList.AddRange(TryBuildCurveFallbackObjects(pendingConversion, familySymbol, localCurves));
        }

        if (isZalsavex2)
        {
            // Zalsavex 2 targets collect curves whether or not meshes exist. A null return means
            // no curve qualified, and nothing is added.
            var domainCurves = TryBuildDomainCurves(familySymbol, options, pendingConversion.ZalsavexId, localCurves);
            if (domainCurves is not null)
            {
                options.AssignParentModel(domainCurves);
                domainObjectsList.Add(domainCurves);
            }
        }

        // The list is cleared only after existingMeshIds has been read, and the emptied node is
        // then passed to the result.
        symbolNode.GeometryNodes.Clear();

        return new GeometryAssetConversionResult(
            pendingConversion.OrderNumber,
            realSymbol,
            new DomainObjects(domainObjectsList),
            pendingConversion.ChangeType,
            refreshArtifacts,
            symbolNode,
            pendingConversions,
            options);
    }

    /// <summary>
    /// ElementId stores symbolId and GeometrySymbolId stores realSymbolId. ConvertCallback passes
    /// the node's symbol id first and the converted symbol's id second.
    /// </summary>
    private DomainThreeDModelDynamicAsset CreateAsset(
        FamilySymbol symbol,
        Guid version,
        Guid assetId,
        ElementId symbolId,
        ElementId realSymbolId,
        string sourceId,
        Guid documentAssetId,
        bool isZalsavex2)
    {
        // A missing preview, or an exception while creating it, leaves thumbnail null, and the
        // asset is still built without one.
        ReadOnlySequence<byte>? thumbnail = null;
        try
        {
            // Requests a 256×256 preview. The image is disposed when the try block ends.
            using var image = symbol.GetPreviewImage(new System.Drawing.Size(256, 256));
            if (image is not null)
            {
                thumbnail = image.ToByteSequence();
            }
            else
            {
                logger.LogTrace("No preview available for family symbol {SymbolId}.", symbol.Id);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create thumbnail for family symbol {SymbolId}.", symbol.Id);
        }

        var domainSymbol = new DomainThreeDModelDynamicAsset
        {
            Name = symbol.GetAssetName(isZalsavex2),
            ObjectId = assetId,
            ParentObjectId = documentAssetId,
            Properties = symbol.GetAllParameters(logger),
            ExternalProperties = new DomainExternalProperties
            {
                RevitObjectBase = new DomainRevitObjectBaseData
                {
                    ElementId = symbolId.ToLong(),
                    Version = version
                },
                RevitSymbolMetadata = new DomainRevitSymbolMetadataData
                {
                    GeometrySymbolId = realSymbolId.ToLong()
                },
                RevitCategoryValue = symbol.ToDomainRevitCategoryValue(logger),
                RevitFamilyType = RevitFamilyTypeMapper.ToDomain(symbol.FamilyName, symbol.Name),
            },
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                sourceId,
                "Revit",
                "SubAsset")
        };

        if (thumbnail != null)
        {
            var seq = thumbnail.Value;
            // The sequence is flattened into one array sized by its total Length, and that array
            // is stored as thumbnail data labelled PNG.
            var bytes = new byte[seq.Length];
            seq.CopyTo(bytes);
            domainSymbol.Thumbnail = new DomainThumbnail
            {
                Data = bytes,
                MimeType = DomainMimeType.Png
            };
        }

        return domainSymbol;
    }

    /// <summary>
    /// Builds meshes for the current parts, reusing recorded ids in order. On a Modify with more
    /// parts than ids, the surplus parts are split into a separate create conversion. For example,
    /// 2 ids and 4 parts give 2 meshes that keep the old ids, plus a queued create for parts 2 and
    /// 3.
    /// </summary>
    private void FillMeshData(
        RevitFamilySymbolConversion pendingConversion,
        FamilySymbol familySymbol,
        IReadOnlyList<DomainMeshPart> meshParts,
        int expectedMeshCount,
        List<Guid> existingIds,
        List<DomainObject> domainObjectsList,
        List<IPendingConversion> pendingConversions)
    {
        var options = pendingConversion.ConversionOptions;
        var symbolNode = pendingConversion.SymbolNode;
        var existingCount = existingIds.Count;

        var externalProperties = GetExternalProperties(familySymbol, pendingConversion.Version);
        var effectiveMeshParts = meshParts;
        // The split happens only for Modify. For any other change type, all parts stay in this
        // batch even when they outnumber the ids.
        if (pendingConversion.ChangeType == DomainChangeType.Modify && expectedMeshCount > existingCount)
        {
            var excessParts = meshParts.Skip(existingCount).ToList();
            effectiveMeshParts = meshParts.Take(existingCount).ToList();

            // Excess meshes get an id provider seeded with no recorded ids. They are queued as
            // Create with the same symbol node and order number.
            var excessMeshes = ElementExporter.ToDomainMeshes(
                excessParts, familySymbol,
                new UniqueZalsavexObjectIdProvider(),
                pendingConversion.ZalsavexId, false,
                externalProperties, options.Units, logger);

            pendingConversions.Add(new GeometryContainerPendingConversion(
                familySymbol, new DomainObjects(excessMeshes), symbolNode,
                pendingConversion.OrderNumber, DomainChangeType.Create, options));
        }

        // With fewer parts than ids, the provider receives only the first expectedMeshCount ids,
        // which are the ones the delete loop leaves alive. For example, 3 parts and 5 ids seed it
        // with ids 0–2. After a Modify split, the part count equals the id count, so it receives
        // every id.
        var idProvider = new UniqueZalsavexObjectIdProvider(
            expectedMeshCount >= existingCount
                ? existingIds
                : existingIds.Take(expectedMeshCount).ToList());
        var meshes = ElementExporter.ToDomainMeshes(
            effectiveMeshParts, familySymbol, idProvider,
            pendingConversion.ZalsavexId, false,
            externalProperties, options.Units, logger);

        domainObjectsList.AddRange(meshes);
    }

    /// <summary>
    /// Keeps only curves that convert and consist of exactly one segment, and gives each a
    /// workplane derived from that segment. The returned DomainCurves reuses assetId, the same
    /// object id the asset carries.
    /// </summary>
    private DomainCurves? TryBuildDomainCurves(
        FamilySymbol familySymbol,
        Revit3DConversionOptions options,
        Guid assetId,
        IReadOnlyList<Autodesk.Revit.DB.Curve> localCurves)
    {
        var domainCurves = new List<DomainCurve>(localCurves.Count);
        foreach (var curve in localCurves)
        {
            if (!curve.TryToDomainCurve(options.Units, out var domainCurve) || domainCurve is null)
                continue;

            var segments = domainCurve.Segments;
            // Curves with no segments, or with more than one segment, are dropped.
            if (segments is null || segments.Count != 1)
                continue;

            // Segment types other than arc, ellipse and line get a null workplane but are still
            // kept.
            domainCurve.Workplane = DeriveSymbolicCurveWorkplane(segments[0]);
            domainCurves.Add(domainCurve);
        }

        if (domainCurves.Count == 0)
            return null;

        logger.LogDebug(
            "Family symbol {SymbolId}: collected {Count} symbolic curve(s) at {DetailLevel} for Geometry2d (Zalsavex 2.0).",
            familySymbol.Id, domainCurves.Count, options.PublishingView.DetailLevel);

        return new DomainCurves
        {
            ObjectId = assetId,
            Curves = domainCurves
        };
    }

    /// <summary>
    /// This lazy iterator yields one line or polyline object per curve, each with a new Guid. These
    /// objects therefore get different ids on every conversion and use none of the recorded mesh
    /// ids.
    /// </summary>
    private IEnumerable<DomainObject> TryBuildCurveFallbackObjects(
        RevitFamilySymbolConversion pendingConversion,
        FamilySymbol familySymbol,
        IReadOnlyList<Autodesk.Revit.DB.Curve> localCurves)
    {
        // An empty curve list yields nothing, leaving the asset alone in the object list.
        if (localCurves.Count == 0)
            yield break;

        var options = pendingConversion.ConversionOptions;

        logger.LogDebug(
            "Family symbol {SymbolId} has no mesh at {DetailLevel}; found {Count} symbolic curve(s).",
            familySymbol.Id, options.PublishingView.DetailLevel, localCurves.Count);

        var externalProperties = GetExternalProperties(familySymbol, pendingConversion.Version);
        var fallbackName = familySymbol.GetZalsavexDisplayName();
        foreach (var curve in localCurves)
        {
            // Parameters are read again for every curve rather than once per symbol.
            yield return curve.ToDomainLineOrPolyline(
                options.Units,
                Guid.NewGuid(),
                pendingConversion.ZalsavexId,
                name: fallbackName,
                properties: familySymbol.GetAllParameters(logger), externalProperties: externalProperties);
        }
    }

    /// <summary>
    /// Arc and ellipse planes use the centre and x direction, with YAxis = Normal × XDirection.
    /// This gives a right-handed frame when those inputs are perpendicular unit vectors. Lines get
    /// their frame from DeriveLineWorkplane, and any other geometry gets null.
    /// </summary>
    private static DomainWorkplane? DeriveSymbolicCurveWorkplane(DomainCurveGeometry geometry)
    {
        return geometry switch
        {
            DomainArcGeometry arc => new DomainWorkplane
            {
                Origin = arc.Center,
                XAxis = arc.XDirection,
                YAxis = Cross(arc.Normal, arc.XDirection),
                Normal = arc.Normal
            },
            DomainEllipseGeometry ellipse => new DomainWorkplane
            {
                Origin = ellipse.Center,
                XAxis = ellipse.XDirection,
                YAxis = Cross(ellipse.Normal, ellipse.XDirection),
                Normal = ellipse.Normal
            },
            DomainLineGeometry line => DeriveLineWorkplane(line),
            _ => null
        };
    }

    /// <summary>
    /// Builds a frame whose XAxis runs along the line and whose origin is the start point. For
    /// example, (0,0,0)→(2,0,0) gives direction (1,0,0), helper (0,0,1), normal (0,-1,0) and YAxis
    /// (0,0,1).
    /// </summary>
    private static DomainWorkplane DeriveLineWorkplane(DomainLineGeometry line)
    {
        var direction = Normalize(new DomainPoint3D(
            line.End.X - line.Start.X,
            line.End.Y - line.Start.Y,
            line.End.Z - line.Start.Z));

        // The Z helper is swapped for X once |Z| reaches 0.9, so the cross product's length stays
        // well away from zero. For example, (0,0,0)→(0,0,3) uses helper (1,0,0) and gets normal
        // (0,1,0) and YAxis (1,0,0).
        var helper = Math.Abs(direction.Z) < 0.9
            ? new DomainPoint3D(0, 0, 1)
            : new DomainPoint3D(1, 0, 0);

        var normal = Normalize(Cross(direction, helper));
        // Normal and direction are perpendicular unit vectors, so their cross product is already
        // unit length and needs no further normalising.
        var yAxis = Cross(normal, direction);

        return new DomainWorkplane
        {
            Origin = line.Start,
            XAxis = direction,
            YAxis = yAxis,
            Normal = normal
        };
    }

    /// <summary>
    /// Right-handed cross product a × b, computed component by component.
    /// </summary>
    private static DomainPoint3D Cross(DomainPoint3D a, DomainPoint3D b)
        => new(
            (a.Y * b.Z) - (a.Z * b.Y),
            (a.Z * b.X) - (a.X * b.Z),
            (a.X * b.Y) - (a.Y * b.X));

    /// <summary>
    /// Vectors shorter than 1e-10 normalise to (1,0,0) instead of dividing by a near-zero length. A
    /// zero-length line therefore gets the X axis as its direction and normal (0,-1,0).
    /// </summary>
    private static DomainPoint3D Normalize(DomainPoint3D v)
    {
        var len = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        return len < 1e-10
            ? new DomainPoint3D(1, 0, 0)
            : new DomainPoint3D(v.X / len, v.Y / len, v.Z / len);
    }
}
