/*
 * Converts a Revit link instance or import instance into one DomainAssetInstance that refers to an
 * asset produced elsewhere, by ReferenceAssetId. ConvertCallback collects the ids, the unit scale
 * and the linked model version from the pending conversion. It builds the instance placed by the
 * element's total transform, attaches it to the parent model and wraps it as the single domain
 * object of the result.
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

internal class RevitLinkInstanceConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitLinkInstanceConverter> logger)
    : MainThreadConverterBase<RevitInstanceConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    protected override bool CanConvert(RevitInstanceConversion pendingConversion)
    {
        // Both RevitLinkInstance and ImportInstance are accepted. IsCrossModel later tells them
        // apart.
        return base.CanConvert(pendingConversion) && (pendingConversion.Element is RevitLinkInstance || pendingConversion.Element is ImportInstance);
    }
    
    protected override IConversionResult ConvertCallback(RevitInstanceConversion pendingConversion)
    {
        var linkInstance = pendingConversion.Element;
        
        var assetInstance = CreateAssetInstanceDomain(linkInstance, pendingConversion.Version,
            pendingConversion.ZalsavexId,
            pendingConversion.ReferenceAssetId,
            pendingConversion.ZalsavexParentId,
            pendingConversion.ConversionOptions.Units.ToAlmetiaScale,
            pendingConversion.LinkedModelVersion);
        
        // The parent model is assigned after the instance is fully built and before it is wrapped
        // into the result.
        pendingConversion.ConversionOptions.AssignParentModel(assetInstance);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            linkInstance,
            new DomainObjects(assetInstance),
            pendingConversion.ChangeType);
    }
    
    private DomainAssetInstance CreateAssetInstanceDomain(Element linkInstance, Guid version, Guid objectId, Guid assetId, Guid externalIdPrefix, double scale,
        int linkedModelVersion)
    {
        // GetTotalTransform includes any parent transforms. Identity, which places the asset at
        // the origin, is used only when the element is not an Instance.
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
            ExternalProperties = GetExternalProperties(linkInstance, version),
        };
    }
}
