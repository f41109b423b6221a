/*
 * Adds the Guid of a level entity to the base element conversion and forwards the optional section
 * box, which defaults to null.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitSpatialElementConversion : RevitElementConversion
{
    public Guid LevelEntityId { get; }

    /// <summary>
    /// The level Guid comes before version in this parameter list, unlike the wall and slab
    /// conversions, so positional callers must follow this order.
    /// </summary>
    public RevitSpatialElementConversion(
        ElementId elementId,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid zalsavexId,
        Guid parentZalsavexId,
        Guid levelEntityId,
        Guid? version,
        RevitSectionBoxInfo? sectionBoxInfo = null)
        : base(elementId, changeType, conversionOptions, zalsavexId, parentZalsavexId, version, sectionBoxInfo)
    {
        // Stored unchecked, so Guid.Empty is accepted.
        LevelEntityId = levelEntityId;
    }
}
