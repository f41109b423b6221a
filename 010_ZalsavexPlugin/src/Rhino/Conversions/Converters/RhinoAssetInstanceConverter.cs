/*
 * Turns a pending asset-instance conversion into one DomainAssetInstance that refers to an
 * existing asset through ReferenceAssetId. The transform is passed through ScaleTranslation with
 * the unit scale before becoming a matrix. For Zalsavex 2, reference geometry is also built from
 * the definition bounding box at the same scale. The instance is then attached to the parent model
 * and wrapped in a ConversionResult.
 */
namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

using Core;
using Core.Conversions.Interfaces;
using Core.Conversions.Results;
using Core.Extensions;
using Core.Models.Domain;
using Extensions;
using Pending;

/// <summary>
/// Converts a RhinoAssetInstanceConversion pending conversion to an DomainAssetInstance
/// </summary>
public class RhinoAssetInstanceConverter : IObjectConverter
{
    /// <inheritdoc />
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RhinoAssetInstanceConversion>();
    }

    /// <inheritdoc />
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        // The cast assumes CanConvert accepted this conversion; any other type throws
        // InvalidCastException here.
        var conversion = (RhinoAssetInstanceConversion)pendingConversion;

        var modelToWorldScale = conversion.ConversionOptions.Units.ToAlmetiaScale;

        // A null Transform leaves TransformationMatrix null through the ?. chain rather than
        // producing an identity matrix.
        var domainModel = new DomainAssetInstance
        {
            ObjectId = conversion.ZalsavexId,
            ReferenceAssetId = conversion.ReferenceAssetId,
            Name = conversion.Name,
            ParentObjectId = conversion.ParentObjectId,
            Properties = conversion.GetProperties(),
            TransformationMatrix = conversion.Transform?.ScaleTranslation(modelToWorldScale).ToTransformationMatrix(),
            ExternalProperties = conversion.RhinoObjectId.GetExternalProperties(conversion.Hash),
            SourceProperties = conversion.SourceProperties,
            ReferenceGeometry = conversion.ConversionOptions.IsZalsavex2
                                    ? Exporters.RhinoReferenceGeometryExporter.ExportFromBoundingBox(conversion.DefinitionBoundingBox,
                                                                                                     modelToWorldScale)
                                    : null
        };

        conversion.ConversionOptions.AssignParentModel(domainModel);

        return new ConversionResult(conversion.OrderNumber, [domainModel], pendingConversion.IsDesignAppObject, pendingConversion.ChangeType);
    }
}
