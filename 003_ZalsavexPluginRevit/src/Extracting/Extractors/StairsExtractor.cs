/*
 * Extracts stairs through the shared element extractor, but skips them when both of two
 * categories, looked up by raw built-in category ids in the main document, are hidden in the main
 * view.
 */
using Autodesk.Revit.DB.Architecture;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class StairsExtractor : ExtractorBase<Stairs, ExtractorArguments>
    {
        private readonly PerfTracer perfTracer;

        public StairsExtractor(Microsoft.Extensions.Logging.ILogger<LinkInstanceExtractor> logger, PerfTracer perfTracer = null) : base(logger)
        {
            this.perfTracer = perfTracer;
        }

        public override void Extract(Stairs element, IExtractedNodesWriter extracted, ExtractorContext context, ExtractorArguments args)
        {
            using var scope = perfTracer?.Scope(nameof(StairsExtractor), new System.Collections.Generic.Dictionary<string, object>
            {
                ["ElementId"] = element.Id.ToLong()
            });
            // Visibility is read from the main view's category settings, not from the stairs
            // element itself.
            Autodesk.Revit.DB.Category mainCategory = Autodesk.Revit.DB.Category.GetCategory(context.MainDocument, (Autodesk.Revit.DB.BuiltInCategory)(-2000952L));
            Autodesk.Revit.DB.Category supplementalCategory = Autodesk.Revit.DB.Category.GetCategory(context.MainDocument, (Autodesk.Revit.DB.BuiltInCategory)(-2000921L));

            // Stairs are skipped while both categories are hidden in the extracted view.
            if (!mainCategory.get_Visible(context.MainView) && !supplementalCategory.get_Visible(context.MainView))
            {
                // Returning here writes nothing for this element.
                return;
            }

            // If either category is visible, the stairs go through the generic extraction with the
            // same writer and context, so they are handled like any other element.
            ElementExtractor.ExtractElement(element, extracted, context);
        }
    }
}
