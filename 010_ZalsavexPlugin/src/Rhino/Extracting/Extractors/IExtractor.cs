/*
 * CanExtract decides whether a Rhino object is handled, and Extract then builds the extracted
 * result.
 */
using Rhino.Runtime;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal interface IExtractor
{
    bool CanExtract(CommonObject commonObject);
    IExtractedObject Extract(ExtractorParameters parameters, ExtractorContext context);
}
