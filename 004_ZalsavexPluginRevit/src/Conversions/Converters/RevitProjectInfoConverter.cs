/*
 * Builds the document's top-level model asset from ProjectInfo. The object id and the name come
 * from the conversion options, not from the element. The parameters are enriched with publish
 * version properties from the host settings before being assigned. The thumbnail is rendered from
 * the publishing view into the plugin's temp path. The external properties carry the document id,
 * a fingerprint as JSON, and the view's detail level and categories.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts a valid ProjectInfo instance, which represents the Revit Project Information, into a
/// Zalsavex-compatible DomainObject. Handles its mapping, ensuring accurate representation of
/// project attributes for communication with other services.
/// </summary>
internal class RevitProjectInfoConverter : MainThreadConverterBase<RevitElementConversion>
{
    /// <summary>
    /// Supplies the temp path used when the publishing view's thumbnail is rendered.
    /// </summary>
    private readonly ZalsavexPluginLocator zalsavexPluginLocator;
    /// <summary>
    /// Passed to PublishAssetVersionProperties.Enrich to add version properties to the parameters.
    /// </summary>
    private readonly PluginHostSettings pluginHostSettings;
    private readonly ILogger logger;

    public RevitProjectInfoConverter(ZalsavexPluginLocator zalsavexPluginLocator, PluginHostSettings pluginHostSettings,
        IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitProjectInfoConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull();
        this.pluginHostSettings = pluginHostSettings.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
    }

    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is ProjectInfo;

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var projectInfo = (ProjectInfo)pendingConversion.Element;
        // Casting null gives null, so this call is what rejects a missing element.
        projectInfo.ThrowIfNull(nameof(projectInfo));
        var conversionOptions = pendingConversion.ConversionOptions;
        // This is null when CategoriesState is null.
        var categoriesForMetadata = conversionOptions.CategoriesState?.ToCategoriesForMetadata();

        var allParameters = projectInfo.GetAllParameters(logger);
        // Enrich modifies the parameter collection in place, before it is stored on the asset.
        PublishAssetVersionProperties.Enrich(allParameters, pluginHostSettings);
        var domainElement = new DomainThreeDModelDynamicAsset
        {
            ObjectId = conversionOptions.DocumentAssetId,
            Name = conversionOptions.DocumentAssetName,
            Properties = allParameters,
            Thumbnail = conversionOptions.PublishingView.GetThumbnailDomain(zalsavexPluginLocator.GetPluginTempPath(), logger),
            ExternalProperties = new DomainExternalProperties
            {
                CommonTopLevelAsset = new DomainCommonTopLevelAsset
                {
                    DocumentId = conversionOptions.DocumentId.ToString(),
                    Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
                },
                RevitViewMetadata = new DomainRevitViewMetadata
                {
                    DetailLevel = (int)conversionOptions.PublishingView.DetailLevel,
                    Categories = categoriesForMetadata?.Count > 0 ? categoriesForMetadata : null
                }
            },
            SourceProperties = SourcePropertiesProvider.FromTopLevelAssetToDomain(
                conversionOptions.DocumentAssetId, "Revit", ["Document"])
        };

        return new RevitElementConversionResult(pendingConversion.OrderNumber, projectInfo,
            new DomainObjects(domainElement), pendingConversion.ChangeType, isTopLevel: true);
    }
}
