/*
 * Turns a general element into an element node. Under native geometry export, an element of one of
 * the native types becomes an element type node instead. On Zalsavex 2 hosts with native geometry
 * export, each opening inserted in a supported wall also goes through the same static step, so
 * openings land as nodes of their own. The static ExtractElement holds the seen check and serves
 * both paths.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

public class ElementExtractor : ExtractorBase<Element, ExtractorArguments>
{
    private readonly PerfTracer? perfTracer;

    public ElementExtractor(ILogger<ElementExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
    {
        this.perfTracer = perfTracer;
    }

    public override void Extract(Element element, IExtractedNodesWriter extracted, ExtractorContext context, ExtractorArguments? args = null)
    {
        using var _ = perfTracer?.Scope(nameof(ElementExtractor), new Dictionary<string, object> { ["ElementId"] = element.Id.ToLong() });
        ExtractElement(element, extracted, context);

        if (context.IsZalsavex2 && context.NativeGeometryExport &&
            NativeWallGeometryRule.IsSupportedWall(element))
        {
            ExtractWallOpenings((Wall)element, extracted, context);
        }
    }

    public static void ExtractElement(Element element, IExtractedNodesWriter extracted, ExtractorContext context)
    {
        // This check runs before any node is built, so an element reached both directly and as a
        // wall insert yields one node.
        if (extracted.IsElementSeen(element.Id))
        {
            return;
        }

        if (context.NativeGeometryExport && NativeElementTypes.IsNativeElementType(element))
        {
            extracted.AddElementType(new RevitElementTypeNode((ElementType)element));
            return;
        }

        var node = new RevitElementNode(element);
        if (context.SectionBoxFilter != null)
        {
            // ExtractorContext builds this filter inverted, so IsCropped becomes true for elements
            // whose bounding box is not wholly inside the section box. With no filter, IsCropped
            // keeps its default.
            node.IsCropped = context.SectionBoxFilter.PassesFilter(element);
        }

        extracted.AddElement(node);
    }

    // Extract wall openings as element nodes of their own so they reach the viewer as
    // separate nodes. Native geometry only.
    private static void ExtractWallOpenings(Wall wall, IExtractedNodesWriter extracted, ExtractorContext context)
    {
        foreach (var insertId in wall.FindInserts(true, false, false, false))
        {
            var opening = wall.Document.GetElement(insertId) as Opening;
            if (opening != null)
            {
                ExtractElement(opening, extracted, context);
            }
        }
    }
}
