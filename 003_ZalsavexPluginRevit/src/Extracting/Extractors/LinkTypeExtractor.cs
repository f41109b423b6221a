/*
 * Extracts one Revit link type by collecting the link's elements that the main view should show
 * and passing each to the coordinator under a link-scoped sub-context. The elements are written
 * into a new link document node, and that node is added to the outer writer only after all of them
 * are done. Before collecting, the link instance is swapped for a sibling placement of the same
 * link when the original is cut by an active section box. The sub-context supplies the main
 * document, the view, the geometry cache, the cancellation token and the coordinator for
 * everything after it is created.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Microsoft.Extensions.Logging;
using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class LinkTypeExtractor : ExtractorBase<RevitLinkType, LinkTypeExtractorArguments>
    {
        private readonly ElementFilterProvider elementFilterProvider;
        private readonly Services.ElementCollectorService elementCollectorService;
        private readonly PerfTracer perfTracer;
        private readonly ILogger logger;

        public LinkTypeExtractor(
            ElementFilterProvider elementFilterProvider,
            Services.ElementCollectorService elementCollectorService,
            ILogger<LinkInstanceExtractor> logger,
            PerfTracer perfTracer = null) : base(logger)
        {
            this.elementFilterProvider = elementFilterProvider;
            this.elementCollectorService = elementCollectorService;
            this.perfTracer = perfTracer;
            this.logger = logger;
        }

        /// <summary>
        /// The steps run in a fixed order: guard checks, sub-context, resolved instance, node and
        /// writer, element collection, per-element extraction, then registration of the node with
        /// the outer writer.
        /// </summary>
        public override void Extract(RevitLinkType revitLinkType, IExtractedNodesWriter extracted, ExtractorContext context, LinkTypeExtractorArguments args)
        {
            using var scope = perfTracer?.Scope(nameof(LinkTypeExtractor), new System.Collections.Generic.Dictionary<string, object>
            {
                ["ElementId"] = revitLinkType.Id.ToLong()
            });
            // Without arguments there is no link instance or link document to collect from, so the
            // type is logged and skipped with nothing written.
            if (args == null)
            {
                LoggerExtensions.LogError(logger, "Arguments is null, skipping link type.");
                return;
            }

            // A link type the writer already reports as seen returns early, so its elements are
            // not collected and extracted a second time.
            if (extracted.IsLinkSeen(revitLinkType.Id))
            {
                return;
            }


            ExtractorContext subContext = context.CreateContextForLink();
            // The instance is resolved before collection because the collector filters the linked
            // elements through it; a cut instance would yield an incomplete asset.
            RevitLinkInstance resolvedLinkInstance = ResolveInstanceWithCompleteGeometry(args.LinkInstance, context);
            RevitLinkDocumentNode revitLinkDocumentNode = new(revitLinkType, args.LinkDocument, subContext.GeometryElementCache);
            // Elements go into this writer wrapped around the new node, not into the outer writer,
            // so they are grouped under the link document node.
            ExtractedNodesWriter extractedNodesWriter = new(revitLinkDocumentNode);

            ExtractionFilter mainExtractionFilter = elementFilterProvider.ElementsFilter;
            // The link document is passed only in Zalsavex2 mode; otherwise null goes to the
            // collector.
            System.Collections.Generic.IEnumerable<Element> extractedElementsInLinkedDocument = elementCollectorService
                .GetForExtractionFromLinked(subContext.MainDocument,
                    subContext.MainView.Id,
                    mainExtractionFilter,
                    resolvedLinkInstance,
                    context.IsZalsavex2 ? args.LinkDocument : null,
                    subContext.CancellationToken);

            ExtractorArguments extractorArguments = new(revitLinkType, resolvedLinkInstance);

            // Extraction stops when the sub-context's token is cancelled; each element is
            // dispatched by the coordinator with the same link type and resolved instance
            // arguments.
            extractedElementsInLinkedDocument
                .WithCancellation(subContext.CancellationToken)
                .ForEach(e => subContext.Coordinator.ExtractElement(e, extractorArguments, extractedNodesWriter, subContext));

            // The node is registered only after its elements have been processed.
            extracted.AddRevitLink(revitLinkDocumentNode);
        }

        /// <summary>
        /// Picks the instance whose asset is fully inside an active section box. When the extracted instance is
        /// cut by the section box, a safe sibling instance of the same link asset is used instead, so one link
        /// can map to multiple instances and one cut instance cannot drop the whole asset.
        /// </summary>
        private RevitLinkInstance ResolveInstanceWithCompleteGeometry(RevitLinkInstance extractedInstance, ExtractorContext context)
        {
            // The sibling search only scans link instances of the main document. Without an active
            // section box, or for an instance placed in another document, the given instance is
            // kept.
            if (!context.MainView.IsSectionBoxActive || !extractedInstance.Document.Equals(context.MainDocument))
            {
                return extractedInstance;
            }

            Outline sectionBoxOutline = context.MainView.GetSectionBox().GetOutline();
            // An empty section box outline, or an instance whose asset already lies fully inside
            // the box, needs no replacement.
            if (sectionBoxOutline.IsEmpty || SectionBoxHelper.IsFullyInsideSectionBox(extractedInstance, sectionBoxOutline, context.IsZalsavex2))
            {
                return extractedInstance;
            }

            ElementId linkTypeId = extractedInstance.GetTypeId();
            // Only Zalsavex2 also matches siblings by linked document; otherwise the key is null and
            // only the type id counts.
            RevitLinkedDocumentKey documentKey = context.IsZalsavex2
                ? RevitLinkedDocumentKey.Create(extractedInstance.GetLinkDocument())
                : null;
            // Candidates are every link instance the main view collects from the main document.
            IEnumerable<RevitLinkInstance> candidates = new FilteredElementCollector(context.MainDocument, context.MainView.Id)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();
            foreach (RevitLinkInstance candidate in candidates)
            {
                // The cut instance itself is skipped, and so is any placement of a different link.
                if (candidate.Id == extractedInstance.Id || !IsPlacementOfSameDocument(candidate, linkTypeId, documentKey))
                {
                    continue;
                }

                // The first candidate that lies fully inside the box wins, in collector order.
                if (SectionBoxHelper.IsFullyInsideSectionBox(candidate, sectionBoxOutline, context.IsZalsavex2))
                {
                    LoggerExtensions.LogDebug(logger,
                        "Section box cuts link instance {CutInstanceId}. Link type {LinkTypeId} is extracted through uncut instance {SourceInstanceId}.",
                        extractedInstance.Id.ToLong(),
                        linkTypeId.ToLong(),
                        candidate.Id.ToLong());
                    return candidate;
                }
            }

            // When no sibling fits, the cut instance is still returned, so the link is extracted
            // anyway rather than dropped.
            LoggerExtensions.LogDebug(logger,
                "Section box cuts every instance of link type {LinkTypeId}. The link asset is extracted through instance {SourceInstanceId}.",
                linkTypeId.ToLong(),
                extractedInstance.Id.ToLong());
            return extractedInstance;
        }

        /// <summary>
        /// Two placements match when their type ids are equal, or when a document key was given and
        /// it equals the candidate's key under ==. For example, a second instance of the same link
        /// type matches by type id. In Zalsavex2 mode, an instance of another type that loads the
        /// same linked document matches by key.
        /// </summary>
        private static bool IsPlacementOfSameDocument(RevitLinkInstance candidate, ElementId linkTypeId, RevitLinkedDocumentKey documentKey)
        {
            return candidate.GetTypeId() == linkTypeId ||
                   (documentKey != null && documentKey == RevitLinkedDocumentKey.Create(candidate.GetLinkDocument()));
        }
    }
}
