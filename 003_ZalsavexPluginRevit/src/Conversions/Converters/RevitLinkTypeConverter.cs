/*
 * Converts a RevitLinkType into a model-level DomainThreeDModelDynamicAsset with an optional
 * thumbnail and returns it with the link's bounding box. ModelScopeOptions, when present, supply
 * the linked document and are used for parent assignment and owning-model registration. The outer
 * options supply the mode flag, the publishing view, the units and the ids. The isZalsavex2 flag
 * switches the persisted object id, the parent id, the document identity block, the unit settings
 * and the angle to true north. A failure while making the thumbnail is logged and does not stop
 * the conversion.
 */
using System.Buffers;
using System.Drawing;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitLinkTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitLinkTypeConverter> logger) : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is RevitLinkType;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var linkType = (RevitLinkType)pendingConversion.Element;
        Revit3DConversionOptions options = pendingConversion.ConversionOptions;
        // Without a model scope, the outer options stand in for it, so the linked document and the
        // registration then refer to the outer options.
        Revit3DConversionOptions modelScopeOptions = pendingConversion.ModelScopeOptions ?? options;
        bool isZalsavex2 = options.IsZalsavex2;
        DomainThreeDModelDynamicAsset dynamicAsset = CreateAsset(linkType, pendingConversion.Version, pendingConversion.ZalsavexId,
            linkType.Id.ToExternalId(pendingConversion.ZalsavexParentId),
            options.DocumentAssetId,
            isZalsavex2,
            modelScopeOptions.Document,
            options.ProjectGuid);
        // The asset is both attached to a parent model and registered as an owning model asset on
        // the same scope options, in that order.
        modelScopeOptions.AssignParentModel(dynamicAsset);
        modelScopeOptions.RegisterOwningModelAsset(dynamicAsset);

        // The box is queried in the publishing view and keyed by ZalsavexId, not by the persisted
        // id from PersistenceModelIdHelper.
        var boundingBoxXyz = linkType.get_BoundingBox(options.PublishingView);

        return new RevitLinkTypeConversionResult(
            pendingConversion.OrderNumber,
            linkType,
            new DomainObjects(dynamicAsset),
            pendingConversion.ChangeType,
            options.CorePluginOptions,
            boundingBoxXyz.ToBoundingBoxArtifactsDomain(pendingConversion.ZalsavexId, options.Units.ToAlmetiaScale));
    }

    private DomainThreeDModelDynamicAsset CreateAsset(RevitLinkType linkType, Guid version, Guid assetId, string sourceId, Guid documentAssetId, bool isZalsavex2, Document linkedDocument,
        Guid projectGuid)
    {
        // This stays null when there is no preview or when generating it throws, and then no
        // Thumbnail is set on the asset.
        ReadOnlySequence<byte>? thumbnailSequence = null;
            
        try
        {
            using Bitmap? previewImage = linkType.GetPreviewImage(new Size(256, 256));
            if (previewImage != null)
            {
                thumbnailSequence = previewImage.ToByteSequence();
            }
            else
            {
                logger.LogTrace("No preview available for link type {LinkTypeId}.", linkType.Id);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create thumbnail for link type {LinkTypeId}.", linkType.Id);
        }

        var externalProperties = GetExternalProperties(linkType, version);

        if (isZalsavex2)
        {
            // The key is taken from the linked document first and from the link type second. If
            // both are null, DocumentId falls back to the linked document's CreationGUID.
            RevitLinkedDocumentKey? linkKey = RevitLinkedDocumentKey.Create(linkedDocument) ?? RevitLinkedDocumentKey.Create(linkType);
            externalProperties.CommonTopLevelAsset = new DomainCommonTopLevelAsset
            {
                DocumentId = (linkKey?.GetDocumentId(projectGuid) ?? linkedDocument.CreationGUID).ToString(),
                Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
            };
        }

        // The persisted object id depends on isZalsavex2, so it can differ from the ZalsavexId used for
        // the bounding box.
        var idForModelAsset = PersistenceModelIdHelper.ForModelAsset(assetId, isZalsavex2);

        DomainThreeDModelDynamicAsset dynamicAsset = new DomainThreeDModelDynamicAsset
        {
            Name = linkType.GetAssetName(isZalsavex2),
            ObjectId = idForModelAsset,
            ParentObjectId = isZalsavex2 ? null : documentAssetId,
            IsModel = true,
            Properties = linkType.GetAllParameters(logger),
            ExternalProperties = externalProperties,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", new[] { "SubDocument" }),
            ModelUnitSettings = isZalsavex2 ? RevitModelUnitSettingsMapper.FromDocument(linkedDocument) : null,
            AngleToTrueNorth = isZalsavex2 ? linkedDocument.GetAngleToTrueNorth() : null,
        };

        if (thumbnailSequence.HasValue)
        {
            // The sequence is copied into an array because DomainThumbnail.Data holds a byte[].
            byte[] thumbnailBytes = thumbnailSequence.Value.ToArray();
            dynamicAsset.Thumbnail = new DomainThumbnail
            {
                Data = thumbnailBytes,
                MimeType = DomainMimeType.Png
            };
        }

        return dynamicAsset;
    }
}
