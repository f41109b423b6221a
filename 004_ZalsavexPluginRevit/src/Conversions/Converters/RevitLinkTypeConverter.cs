/*
 * ConvertCallback builds the asset through CreateAsset, registers it as both the parent model and
 * the owning model asset on the target options, and returns it with a bounding box taken from the
 * publishing view. CreateAsset tries to render a 256 x 256 preview; any failure is logged, and the
 * asset is then built without a thumbnail. The IsZalsavex2 flag switches several fields together:
 * the persisted object id, whether a parent id is set, the unit settings, the angle to true north,
 * and the document identity block. The target options come from ModelScopeOptions when present, so
 * the linked document and the registration can differ from the main conversion options.
 */
using System.Buffers;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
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
using Size = System.Drawing.Size;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts a RevitLinkType into a top-level model asset with an optional thumbnail and, in Zalsavex
/// 2 mode, document identity and unit settings.
/// </summary>
internal class RevitLinkTypeConverter : MainThreadConverterBase<RevitElementConversion>
{
    private readonly ILogger logger;

    public RevitLinkTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitLinkTypeConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is RevitLinkType;

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var linkType = (RevitLinkType)pendingConversion.Element;
        var conversionOptions = pendingConversion.ConversionOptions;
        // When ModelScopeOptions is null, the main options are used, and their Document is passed
        // to CreateAsset as the linked document.
        var targetOptions = pendingConversion.ModelScopeOptions ?? conversionOptions;
        var isZalsavex2 = conversionOptions.IsZalsavex2;
        var linkTypeAsset = CreateAsset(linkType, pendingConversion.Version, pendingConversion.ZalsavexId,
            linkType.Id.ToExternalId(pendingConversion.ZalsavexParentId),
            conversionOptions.DocumentAssetId, isZalsavex2,
            targetOptions.Document,
            conversionOptions.ProjectGuid);
        // The parent is assigned first, and the asset is then registered on the same options
        // object.
        targetOptions.AssignParentModel(linkTypeAsset);
        targetOptions.RegisterOwningModelAsset(linkTypeAsset);
        // The box is read in the publishing view and scaled with the main conversion options'
        // units, even when ModelScopeOptions is set.
        var bbox = linkType.get_BoundingBox(conversionOptions.PublishingView);
        return new RevitLinkTypeConversionResult(pendingConversion.OrderNumber, linkType,
            new DomainObjects(linkTypeAsset), pendingConversion.ChangeType, conversionOptions.CorePluginOptions,
            bbox.ToBoundingBoxArtifactsDomain(pendingConversion.ZalsavexId, conversionOptions.Units.ToAlmetiaScale));
    }

    private DomainThreeDModelDynamicAsset CreateAsset(RevitLinkType linkType, Guid version, Guid assetId,
        string sourceId, Guid documentAssetId, bool isZalsavex2,
        Document linkedDocument, Guid projectGuid)
    {
        // Stays null when no preview exists or when rendering throws; the thumbnail block below is
        // then skipped.
        ReadOnlySequence<byte>? thumbnailBytes = null;
        try
        {
            using var thumbnail = linkType.GetPreviewImage(new Size(256, 256));
            if (thumbnail is not null)
            {
                thumbnailBytes = thumbnail.ToByteSequence();
            }
            else
            {
                // A missing preview is only traced, not treated as an error.
                logger.LogTrace("No preview available for link type {LinkTypeId}.", linkType.Id);
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged and swallowed, so a failed preview never stops the conversion.
            logger.LogError(e, "Failed to create thumbnail for link type {LinkTypeId}.", linkType.Id);
        }

        var externalProperties = GetExternalProperties(linkType, version);
        if (isZalsavex2)
        {
            // The key is tried from the linked document first and then from the link type; both
            // may yield null.
            var documentKey = RevitLinkedDocumentKey.Create(linkedDocument) ?? RevitLinkedDocumentKey.Create(linkType);
            externalProperties.CommonTopLevelAsset = new DomainCommonTopLevelAsset
            {
                DocumentId = (documentKey?.GetDocumentId(projectGuid) ?? linkedDocument.CreationGUID).ToString(),
                Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
            };
        }

        // The object id depends on the mode, so the same asset id can give a different persisted
        // id in Zalsavex 2.
        var objectId = PersistenceModelIdHelper.ForModelAsset(assetId, isZalsavex2);

        var linkTypeAsset = new DomainThreeDModelDynamicAsset
        {
            Name = linkType.GetAssetName(isZalsavex2),
            ObjectId = objectId,
            ParentObjectId = isZalsavex2 ? null : documentAssetId,
            IsModel = true,
            Properties = linkType.GetAllParameters(logger),
            ExternalProperties = externalProperties,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", ["SubDocument"]),
            ModelUnitSettings = isZalsavex2 ? RevitModelUnitSettingsMapper.FromDocument(linkedDocument) : null,
            AngleToTrueNorth = isZalsavex2 ? linkedDocument.GetAngleToTrueNorth() : null,
        };

        if (thumbnailBytes.HasValue)
        {
            // The sequence is copied into a new array of exactly its length, because the thumbnail
            // takes a plain byte array.
            var bytes = thumbnailBytes.Value;
            var data = new byte[bytes.Length];
            bytes.CopyTo(data);
            linkTypeAsset.Thumbnail = new DomainThumbnail
            {
                Data = data,
                MimeType = DomainMimeType.Png
            };
        }

        return linkTypeAsset;
    }
}
