/*
 * Converts a RevitLinkInstance or an ImportInstance into an asset instance that points at a
 * referenced asset. The instance carries the element's total transform scaled to the target units,
 * its parameters and its external properties. It is attached to the parent model before being
 * wrapped as a top-level result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitLinkInstanceConverter : MainThreadConverterBase<RevitInstanceConversion>
{
    /// <summary>
    /// Kept here so CreateAssetInstanceDomain can pass it to GetAllParameters.
    /// </summary>
    private readonly ILogger logger;

    public RevitLinkInstanceConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitLinkInstanceConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override bool CanConvert(RevitInstanceConversion pendingConversion) =>
        base.CanConvert(pendingConversion) &&
           pendingConversion.Element is RevitLinkInstance or ImportInstance;

    protected override IConversionResult ConvertCallback(RevitInstanceConversion pendingConversion)
    {
        var instance = pendingConversion.Element;
        // Two different versions are passed: LinkedModelVersion becomes the instance's Version,
        // while Version only feeds the external properties.
        var assetInstanceDomain = CreateAssetInstanceDomain(instance, pendingConversion.Version,
            pendingConversion.ZalsavexId, pendingConversion.ReferenceAssetId,
            pendingConversion.ZalsavexParentId, pendingConversion.ConversionOptions.Units.ToAlmetiaScale,
            pendingConversion.LinkedModelVersion);
        // The parent model is assigned before the result is built, so the result holds the
        // finished domain object.
        pendingConversion.ConversionOptions.AssignParentModel(assetInstanceDomain);
        return new RevitElementConversionResult(pendingConversion.OrderNumber, instance,
            new DomainObjects(assetInstanceDomain), pendingConversion.ChangeType, isTopLevel: true);
    }

    private DomainAssetInstance CreateAssetInstanceDomain(
        Element linkInstance, Guid version, Guid objectId, Guid assetId, Guid externalIdPrefix, double scale, int linkedModelVersion)
    {
        // An element that is not an Instance falls back to the identity transform, which places
        // the asset at the origin without rotation.
        var transform = (linkInstance as Instance)?.GetTotalTransform() ?? Transform.Identity;
        return new DomainAssetInstance
        {
            ObjectId = objectId,
            ReferenceAssetId = assetId,
            Name = linkInstance.GetZalsavexDisplayName(),
            Properties = linkInstance.GetAllParameters(logger),
            TransformationMatrix = transform.ToTransformationMatrix(scale),
            ParentObjectId = externalIdPrefix,
            Version = linkedModelVersion,
            IsCrossModel = linkInstance is RevitLinkInstance,
            ExternalProperties = GetExternalProperties(linkInstance, version)
        };
    }
}
