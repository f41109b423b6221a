/*
 * Arguments for the link type extractor: the linked document to read, the link instance it is
 * reached through, and the parent element.
 */
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

public class LinkTypeExtractorArguments : ExtractorArguments
{
    public Document LinkDocument { get; }
    public RevitLinkInstance LinkInstance { get; }

    public LinkTypeExtractorArguments(Document linkDocument, RevitLinkInstance linkInstance, Element parent) :
        base(parent)
    {
        LinkDocument = linkDocument;
        LinkInstance = linkInstance;
    }
}
