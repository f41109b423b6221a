/*
 * Routes one element to the extractor that the registry picks for it, and keeps that extractor's
 * failures from propagating, so one bad element is logged and skipped.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Extracting.Extractors;
using System;

namespace Zalsavex.Plugin.Revit.Extracting
{
	public sealed class ExtractionCoordinator(ExtractorsRegistry extractorsRegistry, ILogger<ExtractionCoordinator> logger) : IExtractionCoordinator
	{
		private readonly ExtractorsRegistry extractorsRegistry = extractorsRegistry;
		private readonly ILogger<ExtractionCoordinator> logger = logger;

		public void ExtractElement(Autodesk.Revit.DB.Element element, ExtractorArguments arguments, IExtractedNodesWriter extracted, ExtractorContext context)
		{
			IExtractor? extractor = extractorsRegistry.Get(element, context);

			// When no extractor is found, the error is logged and the element is skipped, so
			// nothing is written for it.
			if (extractor == null)
			{
				logger.LogError("No extractor found for {Type}.", element.GetType().Name);
				return;
			}

			// The filter catches exceptions only while cancellation has not been requested. Once
			// it has, any exception from the extractor propagates to the caller.
			try
			{
				extractor.Extract(element, extracted, context, arguments);
			}
			catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
			{
				logger.LogError(ex, "Failed to extract element {ElementId} of type {ElementType}.", element.Id, element.GetType().Name);
			}
		}
	}
}
