/*
 * Extracts a family instance in two steps. First the coordinator extracts the family symbol whose
 * geometry the instance shows. Then an instance node tied to that symbol is added. The symbol
 * comes from the first GeometryInstance in the instance's cached geometry. If that fails, the
 * instance's own Symbol is used and an error is logged. If neither resolves to a FamilySymbol, an
 * exception is thrown.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class FamilyInstanceExtractor : ExtractorBase<FamilyInstance, ExtractorArguments>
    {
        private readonly PerfTracer? perfTracer;
        private readonly ILogger logger;

        public FamilyInstanceExtractor(ILogger<FamilyInstanceExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
        {
            this.perfTracer = perfTracer;
            this.logger = logger;
        }

        public override void Extract(FamilyInstance element, IExtractedNodesWriter extracted, ExtractorContext context, ExtractorArguments? args = null)
        {
            using var _ = perfTracer?.Scope(nameof(FamilyInstanceExtractor), new Dictionary<string, object> { ["ElementId"] = element.Id.ToLong() });
            if (extracted.IsInstanceSeen(element.Id))
            {
                return; // Neither FamilyInstance nor it's FamilySymbol need to be extracted
            }

            var symbol = GetRealSymbol(element, context.GeometryElementCache, perfTracer) ?? throw new Exception($"Failed to get family symbol.");

            // The symbol is extracted before the instance node is added. It receives this instance
            // and the caller's parent element, which the symbol extractor uses to reach
            // sub-components.
            context.Coordinator.ExtractElement(symbol,
                new FamilySymbolExtractorArguments(element, args?.ParentElement),
                extracted, context);
            extracted.AddInstance(new RevitFamilyInstanceNode(element, symbol));
        }

        private FamilySymbol? GetRealSymbol(FamilyInstance instance, GeometryElementCache geometryElementCache, PerfTracer? perfTracer)
        {
            using var _ = perfTracer?.Scope($"{nameof(FamilyInstanceExtractor)}.{nameof(GetRealSymbol)}");
            // Only the first GeometryInstance counts; a null cached geometry, or geometry with no
            // GeometryInstance, gives a null id.
            var symbolId = geometryElementCache.GeometryElement(instance)?
                .OfType<GeometryInstance>()?
                .FirstOrDefault()?
                .GetSymbolGeometryId()?
                .SymbolId;

            if (symbolId == null)
            {
                logger.LogError("Failed to get real symbol Id for {FamilyInstanceId} family instance, use default symbol Id {SymbolId}.",
                    instance.Id, instance.Symbol.Id);
            }

            var id = symbolId ?? instance.Symbol.Id;
            return instance.Document.GetElement(id) as FamilySymbol;
        }
    }
}
