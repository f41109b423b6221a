using System.Buffers;
using Autodesk.Revit.Creation;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

using Core = Zalsavex.Plugin.Core;

/// <summary>
/// Result for a source element whose geometry objects are also collected into a shared geometry
/// container; it offers at most one PNG thumbnail representation.
/// </summary>
internal class GeometryContainerConversionResult : RevitElementConversionResult, IAlmetiaRepresentable
{
    private Core.Options.CorePluginOptions CorePluginOptions { get; }

    /// <summary>
    /// One thumbnail only when the IsZalsavex2 option is on and an asset with a thumbnail exists;
    /// otherwise zero, which turns off both MimeTypes and ApplyRepresentationIds.
    /// </summary>
    public int RepresentationsQuantity => CorePluginOptions.IsZalsavex2 && this.GetAssetWithThumbnail() != null ? 1 : 0;

    public IEnumerable<DomainMimeType> MimeTypes
    {
        get
        {
            if (RepresentationsQuantity <= 0)
                return Array.Empty<DomainMimeType>();

            return new[] { DomainMimeType.Png };
        }
    }

    // The geometries that are extracted from the document are collected into a special geometry container entity
    public GeometryContainerConversionResult(
        List<int> conversionOrder,
        Autodesk.Revit.DB.Element element,
        DomainObjects objects,
        DomainChangeType changeType,
        List<DomainArtifact> artifacts,
        IGeometryContainerNode geometryContainer,
        Revit3DConversionOptions conversionOptions
    ) : base(conversionOrder, element, objects, changeType, artifacts)
    {
        geometryContainer.ThrowIfNull();
        CorePluginOptions = conversionOptions.ThrowIfNull().CorePluginOptions;

        // Add the geometry to the geometry container entity
        foreach (var obj in objects)
        {
            // Every object gets its parent model assigned, including the ones that are not added
            // to the container.
            conversionOptions.AssignParentModel(obj);

            // Only meshes, lines, polylines, curves and points go into the container; other object
            // kinds stay only in this result.
            if (IsGeometryObject(obj)) geometryContainer.GeometryNodes.Add(new RevitElementNode { DomainObject = obj });
        }
    }

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(
        IEnumerable<Guid> representationIds)
    {
        // With no thumbnail the given ids are ignored and nothing is returned, so callers need not
        // send any.
        if (RepresentationsQuantity == 0)
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        return this.ApplyThumbnailRepresentationId(representationIds);
    }

    private static bool IsGeometryObject(DomainObject obj) => obj is DomainMesh
        or DomainLine
        or DomainPolyline
        or DomainCurve
        or DomainPoint;
}
