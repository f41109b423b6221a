using System.Buffers;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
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

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts pending Revit family symbol conversions into Zalsavex domain objects,
/// handling both <c>Zalsavex 1</c> and <c>Zalsavex 2</c> element types.
/// </summary>
internal class RevitFamilySymbolConverter : MainThreadConverterBase<RevitFamilySymbolConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Creates a new instance of the converter.
    /// </summary>
    public RevitFamilySymbolConverter(IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitFamilySymbolConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override bool CanConvert(RevitFamilySymbolConversion pendingConversion)
    {
        // Only family symbols are accepted, on top of the base converter's checks.
        return base.CanConvert(pendingConversion) && pendingConversion.Element is FamilySymbol;
    }

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitFamilySymbolConversion pendingConversion)
    {
        var familySymbol = (FamilySymbol)pendingConversion.Element;
        var node = pendingConversion.SymbolNode;
        var options = pendingConversion.ConversionOptions;
        var rootSymbol = pendingConversion.SymbolNode.FamilySymbol;
        var isZalsavex2 = options.IsZalsavex2;

        // Meshes and curves come from a single export pass at the publishing view, so the mesh
        // count and the curve fallback always reflect the same detail level.
        var (meshParts, curves) = GeometryExporter.ExportMeshAndCurves(familySymbol, options.GeometryCache, options.Units, options.MeshQuality, false, options.PublishingView, this.logger);

        var asset = this.CreateAsset(familySymbol, pendingConversion.Version, pendingConversion.ZalsavexId,
            rootSymbol.Id, familySymbol.Id, familySymbol.Id.ToExternalId(options.DocumentAssetId), options.DocumentAssetId, isZalsavex2);

        if (isZalsavex2)
        {
            var scale = options.Units.ToAlmetiaScale;
            asset.ReferenceGeometry = RevitFamilySymbolReferenceExporter.Export(
                familySymbol, options.FamilySymbolReferenceCache, options.GeometryCache, scale, this.logger);
        }

        options.AssignParentModel(asset);

        var domainObjectsList = new List<DomainObject>() { asset };

        var domainArtifacts = (List<DomainArtifact>?)null;

        // Bounding box artifacts are produced only when meshes exist, so a curve-only symbol
        // returns null artifacts.
        if (meshParts is { Count: > 0 })
        {
            domainArtifacts = familySymbol.get_BoundingBox(options.PublishingView).ToBoundingBoxArtifactsDomain(pendingConversion.ZalsavexId, options.Units.ToAlmetiaScale);
        }

        var pendingConversions = new List<IPendingConversion>();
        // A null meshParts counts as zero meshes. Every previously exported mesh then falls into
        // the deletion loop below.
        var expectedMeshCount = meshParts?.Count ?? 0;
        // Geometry nodes without a domain object are dropped. The position of each remaining id
        // therefore decides whether it is reused or deleted.
        var existingIds = node.GeometryNodes.Select(n => n.DomainObject?.ObjectId).Where(id => id.HasValue).Select(id => id!.Value).ToList();

        // Ids at or beyond the new mesh count are queued for deletion. For example, 5 existing ids
        // and 3 meshes delete ids at indexes 3 and 4, while indexes 0 to 2 are reused.
        for (var i = expectedMeshCount; i < existingIds.Count; ++i)
        {
            pendingConversions.Add(new ZalsavexDeletedObjectConversion(existingIds[i], pendingConversion.ZalsavexId, string.Empty, "Mesh", false, true, isZalsavex2 ? options.OwningModel : null, null));
        }

        // In Zalsavex 2 a symbol without meshes gets no curve fallback objects; its curves are
        // published only through the separate curves object below.
        if (meshParts is { Count: > 0 })
        {
            this.FillMeshData(pendingConversion, familySymbol, meshParts, expectedMeshCount, existingIds, domainObjectsList, pendingConversions);
        }
        else if (!isZalsavex2)
        {
            // Zalsavex 1 fallback: create curve-based representation when no mesh is available
            domainObjectsList.AddRange(TryBuildCurveFallbackObjects(pendingConversion, familySymbol, curves));
        }

        // For Zalsavex 2, the symbolic curves are added as a separate curves object.
        if (isZalsavex2)
        {
            var domainCurves = this.TryBuildDomainCurves(
                familySymbol,
                options,
                pendingConversion.ZalsavexId,
                curves);

            if (domainCurves != null)
            {
                options.AssignParentModel(domainCurves);
                domainObjectsList.Add(domainCurves);
            }
        }

        // The node's geometry children are cleared only after their ids have been read and passed
        // on, so the next pass rebuilds them from this result.
        node.GeometryNodes.Clear();

        return new GeometryAssetConversionResult(pendingConversion.OrderNumber, rootSymbol, new DomainObjects(domainObjectsList), pendingConversion.ChangeType, domainArtifacts, node, pendingConversions, options);
    }

    /// <summary>
    /// Creates a <see cref="DomainThreeDModelDynamicAsset"/> from a Revit <see cref="FamilySymbol"/>.
    /// </summary>
    /// <param name="symbol">The Revit family symbol to convert.</param>
    /// <param name="version">The version identifier to assign to the domain object.</param>
    /// <param name="assetId">The unique identifier for the resulting domain asset.</param>
    /// <param name="symbolId">The Revit element identifier of the root symbol.</param>
    /// <param name="realSymbolId">
    /// The identifier of the geometry-bearing symbol, recorded in the symbol metadata.
    /// </param>
    /// <param name="sourceId">A source id associated to the element, used for source properties.</param>
    /// <param name="documentAssetId">The document's asset id, used as parent object id.</param>
    /// <param name="isZalsavex2">Whether the active conversion targets Zalsavex 2.</param>
    /// <returns>The created <see cref="DomainThreeDModelDynamicAsset"/>.</returns>
    private DomainThreeDModelDynamicAsset CreateAsset(FamilySymbol symbol, Guid version, Guid assetId,
        ElementId symbolId, ElementId realSymbolId, string sourceId, Guid documentAssetId, bool isZalsavex2)
    {
        // Generate a thumbnail for the family symbol
        ReadOnlySequence<byte>? thumbnail = null;

        try
        {
            // The preview is requested at a fixed 256 by 256 size. The using declaration disposes
            // the image once the bytes have been read.
            using var image = symbol.GetPreviewImage(new System.Drawing.Size(256, 256));

            if (image != null)
            {
                thumbnail = image.ToByteSequence();
            }
            else
            {
                this.logger.LogTrace("No preview available for family symbol {SymbolId}.", symbol.Id);
            }
        }
        catch (Exception ex)
        {
            // A thumbnail failure is logged without rethrowing, so the asset is still created,
            // just without a thumbnail.
            this.logger.LogError(ex, "Failed to create thumbnail for family symbol {SymbolId}.", symbol.Id);
        }

        var asset = new DomainThreeDModelDynamicAsset()
        {
            Name = symbol.GetAssetName(isZalsavex2),
            ObjectId = assetId,
            ParentObjectId = documentAssetId,
            Properties = symbol.GetAllParameters(this.logger, true),
            ExternalProperties = new()
            {
                RevitObjectBase = new()
                {
                    ElementId = symbolId.ToLong(),
                    Version = version
                },
                RevitSymbolMetadata = new()
                {
                    GeometrySymbolId = realSymbolId.ToLong()
                },
                RevitCategoryValue = symbol.ToDomainRevitCategoryValue(this.logger),
                RevitFamilyType = RevitFamilyTypeMapper.ToDomain(symbol.FamilyName, symbol.Name)
            },
            SourceProperties = Zalsavex.Plugin.Core.Conversions.SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", new[] { "SubAsset" })
        };

        if (thumbnail != null)
        {
            // The sequence is copied into one contiguous array because the domain thumbnail stores
            // plain bytes.
            var bytes = new byte[thumbnail.Value.Length];
            thumbnail.Value.CopyTo(bytes);

            asset.Thumbnail = new()
            {
                Data = bytes,
                MimeType = DomainMimeType.Png,
            };
        }

        return asset;
    }

    /// <summary>
    /// Merges mesh pass output into the asset's existing domain children,
    /// reusing the identifiers of previously exported meshes.
    /// </summary>
    /// <param name="pendingConversion">The pending family symbol conversion in progress.</param>
    /// <param name="familySymbol">The Revit family symbol being imported.</param>
    /// <param name="meshParts">Exported mesh parts from this conversion pass.</param>
    /// <param name="expectedMeshCount">The expected number of mesh parts in this pass.</param>
    /// <param name="existingIds">Previously exported mesh IDs from an earlier pass.</param>
    /// <param name="domainObjectsList">The accumulator list for domain objects produced so far.</param>
    /// <param name="pendingConversions">The pending conversions to append the follow-up conversion to.</param>
    private void FillMeshData(RevitFamilySymbolConversion pendingConversion, FamilySymbol familySymbol,
        IReadOnlyList<DomainMeshPart> meshParts,
        int expectedMeshCount, List<Guid> existingIds,
        List<DomainObject> domainObjectsList, List<IPendingConversion> pendingConversions)
    {
        var options = pendingConversion.ConversionOptions;
        var node = pendingConversion.SymbolNode;
        var existingCount = existingIds.Count;
        var externalProperties = GetExternalProperties(familySymbol, pendingConversion.Version);

        var pass1Parts = meshParts;

        // Two-pass workflow: when appending and count > existing, split into new parts (pass2) and existing parts (pass1)
        if (pendingConversion.ChangeType == DomainChangeType.Append && expectedMeshCount > existingCount)
        {
            var pass2Parts = meshParts.Skip(existingCount).ToList();
            pass1Parts = meshParts.Take(existingCount).ToList();

            // A new provider with no seed ids gives the surplus meshes freshly generated ids.
            var pass2DomainMeshes = ElementExporter.ToDomainMeshes(pass2Parts, familySymbol,
                new UniqueZalsavexObjectIdProvider(), pendingConversion.ZalsavexId, false, externalProperties,
                options.Units, this.logger);

            pendingConversions.Add(new GeometryContainerPendingConversion(familySymbol,
                new DomainObjects(pass2DomainMeshes), node, pendingConversion.OrderNumber,
                DomainChangeType.Replace, options));
        }

        // For replace scenario, ensure we use the same ids to keep a stable tree hierarchy across passes
        var uniqueZalsavexIdProvider = new UniqueZalsavexObjectIdProvider(expectedMeshCount >= existingCount ? existingIds
            : existingIds.Take(expectedMeshCount).ToList());

        var domainMeshes = ElementExporter.ToDomainMeshes(pass1Parts, familySymbol,
            uniqueZalsavexIdProvider, pendingConversion.ZalsavexId, false, externalProperties, options.Units,
            this.logger);

        domainObjectsList.AddRange(domainMeshes);
    }

    /// <summary>
    /// Builds a <see cref="DomainCurves"/> from pre-exported Revit <see cref="Curve"/> objects,
    /// applying the conversion scale and assigning a per-segment workplane to each
    /// <see cref="DomainCurveGeometry"/> so the segments can be rendered and chained by
    /// downstream consumers.
    /// </summary>
    /// <param name="familySymbol">The Revit family symbol being converted.</param>
    /// <param name="options">The conversion options (used for units and the publishing view).</param>
    /// <param name="assetId">The deterministic asset ID used as <see cref="DomainObject.ObjectId"/>.</param>
    /// <param name="localCurves">Curves already extracted from the symbol's local geometry at the configured view.</param>
    /// <returns>A populated <see cref="DomainCurves"/>, or <see langword="null"/> when no curve conversion is possible.</returns>
    private DomainCurves? TryBuildDomainCurves(FamilySymbol familySymbol, Revit3DConversionOptions options,
        Guid assetId, IReadOnlyList<Curve> localCurves)
    {
        var curves = new List<DomainCurve>(localCurves.Count);

        foreach (var curve in localCurves)
        {
            // Curves that fail conversion are skipped silently; only converted curves count toward
            // the non-null result.
            if (!curve.TryToDomainCurve(options.Units, out var domainCurve, null) || domainCurve is null)
            {
                continue;
            }

            var segments = domainCurve.Segments;

            // Only single-segment curves are kept.
            if (segments?.Count != 1)
            {
                continue;
            }

            // The workplane can still be null for segment types without a frame; such curves are
            // kept anyway.
            domainCurve.Workplane = DeriveSymbolicCurveWorkplane(segments[0]);
            curves.Add(domainCurve);
        }

        // With no usable curves, null is returned so that no empty curves object is published.
        if (curves.Count == 0)
        {
            return null;
        }

        this.logger.LogDebug(
            "Family symbol {SymbolId}: collected {Count} symbolic curve(s) at {DetailLevel} for Geometry2d (Zalsavex 2.0).",
            familySymbol.Id, curves.Count, options.PublishingView.DetailLevel);

        return new DomainCurves
        {
            ObjectId = assetId,
            Curves = curves
        };
    }

    /// <summary>
    /// Builds one <see cref="DomainLine"/> or <see cref="DomainPolyline"/> per exported curve when the view contributes no mesh (e.g. <see cref="ViewDetailLevel.Coarse"/>).
    /// </summary>
    /// <param name="pendingConversion">The pending family symbol conversion in progress (source asset id, Zalsavex asset id, version).</param>
    /// <param name="familySymbol">The Revit family symbol being imported.</param>
    /// <param name="localCurves">Exported curves in the symbol's local coordinate system.</param>
    /// <returns>Zero or more <see cref="DomainLine"/> or <see cref="DomainPolyline"/> objects; empty when no fallback is available.</returns>
    private IEnumerable<DomainObject> TryBuildCurveFallbackObjects(
        RevitFamilySymbolConversion pendingConversion,
        FamilySymbol familySymbol,
        IReadOnlyList<Curve> localCurves)
    {
        // With no curves, the iterator ends before logging or reading properties. Because it is
        // lazy, nothing here runs until AddRange enumerates it.
        if (localCurves.Count == 0)
        {
            yield break;
        }

        var options = pendingConversion.ConversionOptions;
        this.logger.LogDebug(
            "Family symbol {SymbolId} has no mesh at {DetailLevel}; found {Count} symbolic curve(s).",
            familySymbol.Id,
            options.PublishingView.DetailLevel,
            localCurves.Count);

        var externalProperties = GetExternalProperties(familySymbol, pendingConversion.Version);
        var name = familySymbol.GetZalsavexDisplayName();

        foreach (var curve in localCurves)
        {
            yield return curve.ToDomainLineOrPolyline(
                options.Units,
                Guid.NewGuid(),
                pendingConversion.ZalsavexId,
                null,
                externalProperties,
                name,
                (string?)null);
        }
    }

    /// <summary>
    /// Derives a right-handed <see cref="DomainWorkplane"/> for a single exported curve segment.
    /// Arcs and ellipses already carry an orthogonal frame (XDirection + cross-product
    /// YDirection); lines only have start/end so a Z-up default is used to build a frame.
    /// </summary>
    /// <param name="geometry">The exported segment geometry.</param>
    /// <returns>A right-handed workplane, or <see langword="null"/> for unsupported curve types.</returns>
    private static DomainWorkplane? DeriveSymbolicCurveWorkplane(DomainCurveGeometry geometry)
    {
        switch (geometry)
        {
            case DomainArcGeometry arc:
                return new DomainWorkplane
                {
                    Origin = arc.Center,
                    XAxis = arc.XDirection,
                    YAxis = Cross(arc.Normal, arc.XDirection),
                    Normal = arc.Normal
                };
            case DomainEllipseGeometry ellipse:
                return new DomainWorkplane
                {
                    Origin = ellipse.Center,
                    XAxis = ellipse.XDirection,
                    YAxis = Cross(ellipse.Normal, ellipse.XDirection),
                    Normal = ellipse.Normal
                };
            case DomainLineGeometry line:
                return DeriveLineWorkplane(line);
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds an orthonormal workplane for a line segment. The X-axis follows the line
    /// direction; the normal is derived from the world Z-axis when the line is not
    /// nearly vertical, otherwise from the world X-axis.
    /// </summary>
    /// <param name="line">The line segment geometry.</param>
    /// <returns>An orthonormal workplane anchored at the line's start point.</returns>
    private static DomainWorkplane DeriveLineWorkplane(DomainLineGeometry line)
    {
        var dx = Normalize(new DomainPoint3D(
            line.End.X - line.Start.X,
            line.End.Y - line.Start.Y,
            line.End.Z - line.Start.Z));

        // With a threshold of 0.9, a line is treated as nearly vertical when more than 90% of its
        // unit direction points along Z. World X is then used as the reference, since crossing
        // with a direction almost parallel to Z would collapse toward zero.
        var reference = Math.Abs(dx.Z) < 0.9
            ? new DomainPoint3D(0, 0, 1)
            : new DomainPoint3D(1, 0, 0);

        // Only the normal needs normalizing. dx is already a unit vector, and dy is the cross
        // product of two perpendicular unit vectors, so it is also a unit vector.
        var normal = Normalize(Cross(dx, reference));
        var dy = Cross(normal, dx);

        return new DomainWorkplane
        {
            Origin = line.Start,
            XAxis = dx,
            YAxis = dy,
            Normal = normal
        };
    }

    private static DomainPoint3D Cross(DomainPoint3D a, DomainPoint3D b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    private static DomainPoint3D Normalize(DomainPoint3D v)
    {
        var len = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A vector shorter than 1e-10, such as a zero-length line, becomes the world X axis rather
        // than dividing by near zero. A degenerate line therefore gets an X-aligned frame.
        if (len < 1e-10)
        {
            // Degenerate (zero-length) vector. Fall back to X axis.
            return new DomainPoint3D(1, 0, 0);
        }

        return new DomainPoint3D(v.X / len, v.Y / len, v.Z / len);
    }
}
