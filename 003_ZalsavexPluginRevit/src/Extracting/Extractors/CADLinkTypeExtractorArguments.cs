/*
 * Arguments for the CAD link type extractor: the import instance that uses the type, which must
 * not be null, plus the parent element.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

public class CADLinkTypeExtractorArguments : ExtractorArguments
{
    public ImportInstance ImportInstance { get; }

    public CADLinkTypeExtractorArguments(ImportInstance importInstance, Element parent) : base(parent)
    {
        ImportInstance = importInstance.ThrowIfNull(nameof(importInstance));
    }
}
