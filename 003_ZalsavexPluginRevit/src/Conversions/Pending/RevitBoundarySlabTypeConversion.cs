/*
 * Queues the conversion of a slab type element and adds nothing to the base element conversion.
 * This constructor takes no section box, so null is always forwarded in that position.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending
{
    public class RevitBoundarySlabTypeConversion : RevitElementConversion
    {


        public RevitBoundarySlabTypeConversion(
            ElementId elementId,
            DomainChangeType changeType,
            Revit3DConversionOptions conversionOptions,
            Guid zalsavexId,
            Guid parentZalsavexId,
            Guid? version) :
            base(elementId,
                changeType,
                conversionOptions,
                zalsavexId,
                parentZalsavexId,
                version,
                null
             )
        { }

    }
}
