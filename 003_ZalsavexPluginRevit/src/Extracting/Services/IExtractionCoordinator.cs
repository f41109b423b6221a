/*
 * Single entry point that takes a possibly null Revit element with its arguments and context, and
 * writes what it extracts into the given writer.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Extractors;

namespace Zalsavex.Plugin.Revit.Extracting.Services;

public interface IExtractionCoordinator
{
  void ExtractElement(Element? element, ExtractorArguments arguments, IExtractedNodesWriter extracted, ExtractorContext context);
}
