/*
 * Registers the Revit extraction pipeline in a dependency injection container, all as singletons.
 * It adds the extractors, the registry and coordinator that dispatch to them, and the service that
 * drives extraction. It also adds the converter, geometry and differ services.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Extractors;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Extracting
{
	public static class ExtractionServices
	{
		public static IServiceCollection AddExtractors(this IServiceCollection services)
		{
			// Several IExtractor implementations share one service type, so resolving every
			// IExtractor yields them all in registration order, with ElementExtractor last.
			// DesignAppConverter is built by a factory: its object converters come from
			// PluginHost.Instance.Services rather than from sp, and its logger comes from
			// GetService, which can return null.
			services.AddSingleton<IExtractor, StairsExtractor>()
				.AddSingleton<IExtractor, LinkTypeExtractor>()
				.AddSingleton<IExtractor, LinkInstanceExtractor>()
				.AddSingleton<IExtractor, CADLinkTypeExtractor>()
				.AddSingleton<IExtractor, ImportInstanceExtractor>()
				.AddSingleton<IExtractor, FamilySymbolExtractor>()
				.AddSingleton<IExtractor, FamilyInstanceExtractor>()
				.AddSingleton<IExtractor, ElementExtractor>()
				.AddSingleton<ExtractorsRegistry>()
				.AddSingleton<ElementCollectorService>()
				.AddSingleton<PendingConversionsCreator>()
				.AddSingleton<IExtractionCoordinator, ExtractionCoordinator>()
				.AddSingleton<ExtractorService>()
				.AddSingleton<FlatSceneStateConverter>()
				.AddSingleton(sp => new DesignAppConverter(
					PluginHost.Instance.Services.GetServices<Core.Conversions.Interfaces.IObjectConverter>(),
					sp.GetService<ILogger<DesignAppConverter>>()))
				.AddSingleton<GeometryCollectingService>()
				.AddSingleton<GeometryPublishingService>()
				.AddSingleton<GeometryStreamTaskFactory>()
				.AddSingleton<RevitDocumentNodeUpdater>()
				.AddSingleton<FlatSceneStateDiffer>()
				.AddSingleton<DocumentNodeDiffer>();

			return services;
		}
	}
}
