/*
 * Adds the family instance to the extractor arguments; since only the parent is passed to the
 * base, ContainingPlacement is always null here.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
    public class FamilySymbolExtractorArguments : ExtractorArguments
    {
        public FamilyInstance FamilyInstance { get; }

        public FamilySymbolExtractorArguments(FamilyInstance familyInstance, Element parent)
            : base(parent)
        {
            FamilyInstance = familyInstance;
        }
    }
}
