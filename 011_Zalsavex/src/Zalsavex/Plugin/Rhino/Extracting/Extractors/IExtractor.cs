/*
 * CanExtract tests a Rhino CommonObject, and Extract builds an IExtractedObject from the given
 * parameters and context.
 */
namespace Zalsavex.Plugin.Rhino.Extracting.Extractors
{
    internal interface IExtractor
    {
        bool CanExtract(global::Rhino.Runtime.CommonObject commonObject);
        IExtractedObject Extract(ExtractorParameters parameters, ExtractorContext context);
    }
}
