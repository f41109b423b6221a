/*
 * Builds the top-level document asset from the ProjectInfo element. The asset is keyed by
 * DocumentAssetId and named from the options. It carries the project parameters, enriched with
 * publish-version properties from the host settings, and a thumbnail taken from the publishing
 * view. Its external properties hold the document id, a fingerprint and view metadata with the
 * detail level and categories. The constructor rejects null dependencies.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter to add document as part of Scene.
/// </summary>
internal class RevitProjectInfoConverter(
    ZalsavexPluginLocator zalsavexPluginLocator,
    PluginHostSettings pluginHostSettings,
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitProjectInfoConverter> logger)
    : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher,
        logger)
{
    private readonly ZalsavexPluginLocator zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull();
    private readonly PluginHostSettings pluginHostSettings = pluginHostSettings.ThrowIfNull();
    private readonly ILogger logger = logger.ThrowIfNull();

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is ProjectInfo;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var projectInfo = (ProjectInfo)pendingConversion.Element;

        // A null element fails here rather than later, when its parameters are read.
        projectInfo.ThrowIfNull();
        
        var options = pendingConversion.ConversionOptions;

        // When CategoriesState is null, categories stay null and no category list is sent.
        var categories = options.CategoriesState?.ToCategoriesForMetadata();

        var properties = projectInfo.GetAllParameters(logger);
        // Enrich is called only for its effect, and the same properties collection is then
        // assigned to the asset.
        PublishAssetVersionProperties.Enrich(properties, pluginHostSettings);

        var documentAsset = new DomainThreeDModelDynamicAsset
        {
            ObjectId = options.DocumentAssetId,
            Name = options.DocumentAssetName,
            Properties = properties,
            Thumbnail = options.PublishingView.GetThumbnailDomain(
                zalsavexPluginLocator.GetPluginTempPath(),
                logger),
            ExternalProperties = new DomainExternalProperties
            {
                CommonTopLevelAsset = new DomainCommonTopLevelAsset
                {
                    DocumentId = options.DocumentId.ToString(),
                    Fingerprint = FingerprintHelper.GetFingerprint().ToJson(),
                },
                RevitViewMetadata = new DomainRevitViewMetadata
                {
                    DetailLevel = (int)options.PublishingView.DetailLevel,
                    Categories = categories is { Count: > 0 } ? categories : null
                },
            },
            SourceProperties = SourcePropertiesProvider.FromTopLevelAssetToDomain(options.DocumentAssetId, "Revit", new[] { "Document" }),
        };
        
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            projectInfo,
            new DomainObjects(documentAsset),
            pendingConversion.ChangeType);
    }    
}
