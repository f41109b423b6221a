/*
 * Turns a pending Rhino asset-instance conversion into one DomainAssetInstance, returned inside a
 * ConversionResult. CanConvert checks the conversion's type, and Convert casts directly, so it
 * relies on that check having passed. The instance transform has its translation rescaled to the
 * target scale before being flattened into a matrix. Reference geometry from the definition's
 * bounding box is attached only under Zalsavex 2, and the options assign the parent model before
 * the result is returned.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions.Exporters;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

/// <summary>
/// Represents a converter responsible for converting pending asset instance conversions into domain asset instances.
/// </summary>
public class RhinoAssetInstanceConverter : IObjectConverter
{
    /// <summary>
    /// Evaluates if the conversion object can be converted by this class.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        // A null argument throws here rather than returning false, so callers must not pass null
        // while probing converters.
        pendingConversion.ThrowIfNull(nameof(pendingConversion));
        return pendingConversion.IsType<RhinoAssetInstanceConversion>();
    }

    /// <summary>
    /// Converts the pending conversion object into a domain object, raising an exception if not possible.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    /// <exception cref="ConversionException"></exception>
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        // The direct cast throws InvalidCastException if Convert is called with a conversion that
        // CanConvert would reject.
        var assetInstanceConversion = (RhinoAssetInstanceConversion)pendingConversion;

        // The same factor scales both the translation and the reference geometry, so both end up
        // in the same units.
        var scale = assetInstanceConversion.ConversionOptions.Units.ToAlmetiaScale;

        // When Transform is null the whole chain yields null and the fallback yields the same
        // null, so the instance ends up with no matrix.
        var transformation = assetInstanceConversion.Transform?
            .ScaleTranslation(scale) ?? assetInstanceConversion.Transform;
        // A null transformation leaves TransformationMatrix null instead of writing an identity
        // matrix.
        var transformationMatrix = transformation?.ToTransformationMatrix();
        var domainObject = new DomainAssetInstance
        {
            ObjectId = assetInstanceConversion.ZalsavexId,
            ReferenceAssetId = assetInstanceConversion.ReferenceAssetId,
            Name = assetInstanceConversion.Name,
            ParentObjectId = assetInstanceConversion.ParentObjectId,
            Properties = assetInstanceConversion.GetProperties(),
            TransformationMatrix = transformationMatrix,
            ExternalProperties = assetInstanceConversion.RhinoObjectId.GetExternalProperties(assetInstanceConversion.Hash),
            SourceProperties = assetInstanceConversion.SourceProperties,
            ReferenceGeometry = assetInstanceConversion.ConversionOptions.IsZalsavex2
                ? RhinoReferenceGeometryExporter.ExportFromBoundingBox(
                    assetInstanceConversion.DefinitionBoundingBox,
                    scale)
                : null
        };
        // The parent model is assigned after the object is fully built.
        assetInstanceConversion.ConversionOptions.AssignParentModel(domainObject);

        // The order number, design-app flag and change type are copied unchanged from the pending
        // conversion.
        return new ConversionResult(
            orderNumber: assetInstanceConversion.OrderNumber,
            objects: new Core.Collections.DomainObjects(domainObject),
            isDesignAppObject: pendingConversion.IsDesignAppObject,
            changeType: pendingConversion.ChangeType);
    }
}
