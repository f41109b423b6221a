/*
 * Builds a node for the symbol whose geometry a family instance shows, keeping both that geometry
 * symbol and the instance's own Symbol. Sub-component family instances of the instance go through
 * the coordinator with the geometry symbol as parent. They are written into an
 * ExtractedNodesWriter built from the symbol node and the outer writer. The symbol node reaches
 * the outer writer only after its sub-components.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class FamilySymbolExtractor : ExtractorBase<FamilySymbol, FamilySymbolExtractorArguments>
    {
        private readonly PerfTracer? perfTracer;
        private readonly ILogger logger;

        public FamilySymbolExtractor(ILogger<FamilySymbolExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
        {
            this.perfTracer = perfTracer;
            this.logger = logger;
        }

        public override void Extract(FamilySymbol geometrySymbol, IExtractedNodesWriter extracted, ExtractorContext context,
            FamilySymbolExtractorArguments args)
        {
            using var _ = perfTracer?.Scope(nameof(FamilySymbolExtractor), new Dictionary<string, object> { ["ElementId"] = geometrySymbol.Id.ToLong() });
            if (args == null)
            {
                logger.LogError("Arguments is null, skipping symbol.");
                return;
            }

            // The check is by the geometry symbol's id, so only the first instance to reach a
            // symbol has its sub-components extracted.
            if (extracted.IsSymbolSeen(geometrySymbol.Id))
            {
                return; // FamilySymbol was already extracted
            }

            var familyInstance = args.FamilyInstance;
            var symbol = familyInstance.Symbol;
            var symbolNode = new RevitFamilySymbolNode(geometrySymbol, symbol);
            var extractedNodesWriter = new ExtractedNodesWriter(symbolNode, extracted);

            familyInstance.GetSubComponentIds()
                .Select(geometrySymbol.Document.GetElement)
                .OfType<FamilyInstance>()
                .WithCancellation(context.CancellationToken)
                .ForEach(fi => context.Coordinator.ExtractElement(fi, new(geometrySymbol), extractedNodesWriter, context));

            extracted.AddFamilySymbol(symbolNode);
        }
    }
}
