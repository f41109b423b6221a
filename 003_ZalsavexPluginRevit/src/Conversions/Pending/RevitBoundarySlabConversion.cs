/*
 * Extends the element conversion with the Guids of the slab's type entity and base level entity.
 * The section box is optional and is forwarded as null when omitted.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitBoundarySlabConversion : RevitElementConversion
{
    public Guid SlabTypeEntityId { get; }
    public Guid BaseLevelEntityId { get; }

    public RevitBoundarySlabConversion(
        ElementId elementId,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid zalsavexId,
        Guid parentZalsavexId,
        Guid? version,
        Guid slabTypeEntityId,
        Guid baseLevelEntityId,
        RevitSectionBoxInfo? sectionBoxInfo = null) 
        : base(elementId, changeType, conversionOptions, zalsavexId, parentZalsavexId, version, sectionBoxInfo)
    {
        // Both Guids are stored without checks, so Guid.Empty passes through.
        SlabTypeEntityId = slabTypeEntityId;
        BaseLevelEntityId = baseLevelEntityId;
    }
}
