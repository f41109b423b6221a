/*
 * Adds one node per CAD link type, built from the type and the import instance carried in its
 * arguments. The import instance extractor reaches it through the coordinator. Missing arguments
 * are logged and skipped.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class CADLinkTypeExtractor : ExtractorBase<CADLinkType, CADLinkTypeExtractorArguments>
    {
        private readonly PerfTracer? perfTracer;
        private readonly ILogger logger;

        public CADLinkTypeExtractor(ILogger<CADLinkTypeExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
        {
            this.perfTracer = perfTracer;
            this.logger = logger;
        }

        public override void Extract(CADLinkType cadLinkType, IExtractedNodesWriter extracted, ExtractorContext context, CADLinkTypeExtractorArguments args)
        {
            // When a tracer is given, the scope times the whole call and tags it with the element
            // id.
            using var _ = perfTracer?.Scope(nameof(CADLinkTypeExtractor), new Dictionary<string, object> { ["ElementId"] = cadLinkType.Id.ToLong() });
            if (args == null)
            {
                logger.LogError("Arguments is null, skipping CAD link type.");
                return;
            }

            // The check is by type id, so when several import instances share one type, the node
            // keeps whichever instance arrived first.
            if (extracted.IsCADLinkTypeSeen(cadLinkType.Id))
            {
                return;
            }

            var importInstance = args.ImportInstance;
            extracted.AddCADLinkType(new RevitCADLinkTypeNode(cadLinkType, importInstance));
        }
    }
}
