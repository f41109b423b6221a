/*
 * Builds the top-level model asset that stands for a whole Revit document, together with an
 * optional bounding-box artifact. It takes the view from the conversion, or else the first
 * printable 3D view, and uses it for both the document bounding box and the thumbnail. The project
 * information parameters become the asset's properties. Zalsavex 2 conversions also get the angle
 * to true north and the model unit settings. The asset is registered on the conversion options as
 * the owning model before the result is returned.
 */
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

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter class for converting a Revit Document into a top-level model asset.
/// </summary>
internal class RevitDocumentAssetConverter : MainThreadConverterBase<RevitDocumentAssetConversion>
{
	private readonly ZalsavexPluginLocator zalsavexPluginLocator;
	private readonly PluginHostSettings pluginHostSettings;
	private readonly ILogger logger;

	public RevitDocumentAssetConverter(
		ZalsavexPluginLocator zalsavexPluginLocator,
		PluginHostSettings pluginHostSettings,
		IMainThreadDispatcher mainThreadDispatcher,
		ILogger<RevitDocumentAssetConverter> logger
		) : base(mainThreadDispatcher, logger)
	{
		this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull(nameof(zalsavexPluginLocator));
		this.pluginHostSettings = pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));
		this.logger = logger.ThrowIfNull(nameof(logger));
	}

	/// <inheritdoc/>
	protected override IConversionResult ConvertCallback(
		RevitDocumentAssetConversion documentAssetConversion
	)
	{
		// GetView can return null when the document has no printable 3D view; in that case the
		// bounding box and the thumbnail are both left null instead of failing.
		var view = documentAssetConversion.View ?? GetView(documentAssetConversion.Document);
		var document = documentAssetConversion.Document;
		var conversionOptions = documentAssetConversion.ConversionOptions;

		var documentBoundingBox = GetDocumentBoundingBox(
			document,
			view,
			conversionOptions.ElementFilter
		);

		// Create document metadata
		var categoriesState = conversionOptions.CategoriesState?.ToCategoriesForMetadata();

		// The document asset is tagged with the RvtLinks category value, and the view's detail
		// level is stored as its integer enum value.
		var externalProperties = new DomainExternalProperties
		{
			CommonTopLevelAsset = new DomainCommonTopLevelAsset
			{
				DocumentId = documentAssetConversion.DocumentId.ToString(),
				Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
			},
			RevitViewMetadata = new()
			{
				DetailLevel = (int)conversionOptions.PublishingView.DetailLevel,
				Categories = categoriesState
			},
			RevitCategoryValue = new() { Value = DomainRevitCategory.RvtLinks },
		};

		// Build asset
		var projectInfo = document.ProjectInformation;
		var parameters = projectInfo.GetAllParameters(logger, true);
		// Enrich receives the project parameter dictionary before it is assigned to Properties, so
		// whatever it adds travels with the asset.
		PublishAssetVersionProperties.Enrich(parameters, pluginHostSettings);

		// For conversions that are not Zalsavex 2, AngleToTrueNorth and ModelUnitSettings stay
		// null.
		var topLevel = new DomainThreeDModelDynamicAsset
		{
			ObjectId = documentAssetConversion.AssetId,
			Name = documentAssetConversion.Name,
			IsModel = true,
			Thumbnail = view?.GetThumbnailDomain(zalsavexPluginLocator.GetPluginTempPath(), logger),
			Properties = parameters,
			ExternalProperties = externalProperties,
			SourceProperties = SourcePropertiesProvider.FromTopLevelAssetToDomain(
				documentAssetConversion.AssetId, "Revit", ["Document"]),
			AngleToTrueNorth = conversionOptions.IsZalsavex2 ? document.GetAngleToTrueNorth() : null,
			ModelUnitSettings = conversionOptions.IsZalsavex2 ? RevitModelUnitSettingsMapper.FromDocument(document) : null,
		};

		conversionOptions.RegisterOwningModelAsset(topLevel);

		// The bounding-box artifacts are keyed by the asset id and scaled with ToAlmetiaScale;
		// when there is no view they are null.
		return new RevitDocumentAssetConversionResult(
			documentAssetConversion.OrderNumber,
			new DomainObjects(topLevel),
			documentAssetConversion.IsDesignAppObject,
			documentAssetConversion.ChangeType,
			conversionOptions.CorePluginOptions,
			documentBoundingBox?.ToBoundingBoxArtifactsDomain(
					documentAssetConversion.AssetId,
					conversionOptions.Units.ToAlmetiaScale
					)
			);
	}

	/// <summary>
	/// Returns the first non-type 3D view whose CanBePrinted is true, or null when no such view
	/// exists.
	/// </summary>
	private static View3D GetView(Document document) =>
		new FilteredElementCollector(document).WhereElementIsNotElementType().OfType<View3D>()
			.FirstOrDefault(v => v.CanBePrinted);

	private static BoundingBoxXYZ? GetDocumentBoundingBox(Document document, View view, ElementFilter elementFilter) =>
		view is null
			? null
			: BoundingBoxHelper.ComputeDocumentBoundingBox(document, view, elementFilter);
}
