/*
 * Extracts an import instance by resolving its type to a CADLinkType. The coordinator then
 * extracts that type with this instance as argument, and an instance node for both is added. An
 * instance already seen is skipped. One whose type is not a CADLinkType is logged and skipped with
 * no node.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class ImportInstanceExtractor : ExtractorBase<ImportInstance, ExtractorArguments>
    {
        private readonly PerfTracer? perfTracer;
        private readonly ILogger logger;

        public ImportInstanceExtractor(ILogger<ImportInstanceExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
        {
            this.perfTracer = perfTracer;
            this.logger = logger;
        }

        public override void Extract(ImportInstance importInstance, IExtractedNodesWriter extracted, ExtractorContext context,
            ExtractorArguments args)
        {
            using var _ = perfTracer?.Scope(nameof(ImportInstanceExtractor), new Dictionary<string, object> { ["ElementId"] = importInstance.Id.ToLong() });
            if (extracted.IsInstanceSeen(importInstance.Id))
            {
                return;
            }

            var cadLinkTypeId = importInstance.GetTypeId();
            if (!(importInstance.Document.GetElement(cadLinkTypeId) is CADLinkType cadLinkType))
            {
                logger.LogError("Failed to get CAD link type for import instance {ImportInstanceId}.", importInstance.Id);
                return;
            }

            // The caller's parent element is passed on, or null when no arguments were given. The
            // CAD link type extractor keeps this instance only if the type is new.
            context.Coordinator.ExtractElement(cadLinkType,
                new CADLinkTypeExtractorArguments(importInstance, args?.ParentElement), extracted, context);
            extracted.AddInstance(new RevitImportInstanceNode(importInstance, cadLinkType));
        }
    }
}
