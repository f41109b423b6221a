/*
 * Builds the top-level 3D model asset for a Revit document. The asset carries the project
 * information parameters, a thumbnail, the document id, a fingerprint, view metadata and source
 * properties. The view comes from the conversion, or else it is the first printable 3D view in the
 * document. That view drives both the thumbnail and the document bounding box, and without a view
 * the bounding box and its artifacts are null. Unit settings and the angle to true north are
 * filled only when IsZalsavex2 is set. The asset is registered on the conversion options once it
 * is built, and then returned with the bounding box artifacts.
 */
using Almetia.Core;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Helpers;
using Zalsavex.Plugin.UI.Abstractions;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitDocumentAssetConverter : MainThreadConverterBase<RevitDocumentAssetConversion>
    {
        private readonly ZalsavexPluginLocator zalsavexPluginLocator;
        private readonly PluginHostSettings pluginHostSettings;
        private readonly ILogger logger;

        public RevitDocumentAssetConverter(
            ZalsavexPluginLocator zalsavexPluginLocator,
            PluginHostSettings pluginHostSettings,
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitDocumentAssetConverter> logger) : base(
                mainThreadDispatcher, logger)
        {
            this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull(nameof(zalsavexPluginLocator));
            this.pluginHostSettings = pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));
            this.logger = logger.ThrowIfNull(nameof(logger));
        }

        protected override IConversionResult ConvertCallback(
            RevitDocumentAssetConversion documentAssetConversion)
        {
            // A view supplied with the conversion wins. GetView is only a fallback and can itself
            // return null.
            var view = documentAssetConversion.View ?? GetView(documentAssetConversion.Document);
            var document = documentAssetConversion.Document;
            var options = documentAssetConversion.ConversionOptions;
            // The element filter from the options is passed through, so the box is computed with
            // the same filter the publish uses.
            var boundingBox = GetDocumentBoundingBox(document, view, options.ElementFilter);

            // Categories metadata stays null when no categories state was supplied.
            var categoriesData = options.CategoriesState?.ToCategoriesForMetadata();

            var properties = document.ProjectInformation
                .GetAllParameters(logger, true);

            // The project parameters are enriched in place before they are stored on the asset, so
            // the asset sees the added version properties.
            PublishAssetVersionProperties.Enrich(properties, pluginHostSettings);

            var threeDModelAsset = new DomainThreeDModelDynamicAsset
            {
                ObjectId = documentAssetConversion.AssetId,

                Name = documentAssetConversion.Name,

                IsModel = true,

                Properties = properties,

                Thumbnail = view.GetThumbnailDomain(zalsavexPluginLocator.GetPluginTempPath(), logger),

                ExternalProperties = new DomainExternalProperties
                {
                    CommonTopLevelAsset = new DomainCommonTopLevelAsset
                    {
                        DocumentId = documentAssetConversion.DocumentId.ToString(),

                        Fingerprint = FingerprintHelper
                            .GetFingerprint()
                            .ToJson()
                    },

                    RevitViewMetadata = new DomainRevitViewMetadata
                    {
                        DetailLevel = (int)options.PublishingView.DetailLevel,
                        Categories = categoriesData
                    },

                    RevitCategoryValue = new DomainRevitCategoryValueData
                    {
                        Value = DomainRevitCategory.NotApplicable
                    }
                },

                SourceProperties = SourcePropertiesProvider
                        .FromTopLevelAssetToDomain(
                            documentAssetConversion.AssetId,
                            "Revit",
                            "Document"),

                ModelUnitSettings = options.IsZalsavex2
                    ? RevitModelUnitSettingsMapper.FromDocument(document)
                    : null,

                AngleToTrueNorth = options.IsZalsavex2
                    ? document.GetAngleToTrueNorth()
                    : null
            };

            // The asset is registered only after all of its fields are set.
            options.RegisterOwningModelAsset(threeDModelAsset);

            return new RevitDocumentAssetConversionResult(
                    documentAssetConversion.OrderNumber,

                    new DomainObjects(threeDModelAsset),

                    documentAssetConversion.IsDesignAppObject,

                    documentAssetConversion.ChangeType,

                    options.CorePluginOptions,

                    boundingBox?.ToBoundingBoxArtifactsDomain(
                        documentAssetConversion.AssetId,
                        options.Units.ToAlmetiaScale)

                    , false);
        }

        private static View3D GetView(
            Document document)
        {
            // The collector excludes element types, and LINQ then keeps only View3D instances. It
            // returns the first one that can be printed, in collector order, or null if none
            // qualifies.
            return new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .OfType<View3D>()
                .FirstOrDefault(v => v.CanBePrinted);
        }

        /// <summary>
        /// Returns null when there is no view, so callers must handle a missing bounding box.
        /// </summary>
        private static BoundingBoxXYZ GetDocumentBoundingBox(
            Document document,
            View view,
            ElementFilter elementFilter)
        {
            if (view != null)
            {
                return BoundingBoxHelper.ComputeDocumentBoundingBox(
                    document,
                    view,
                    elementFilter);
            }

            return null;
        }
    }
}
