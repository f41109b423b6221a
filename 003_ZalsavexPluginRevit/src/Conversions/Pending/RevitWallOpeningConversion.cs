/*
 * Adds the Guids of a wall entity and a level entity to the base element conversion. No section
 * box is accepted, so null is always forwarded.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitWallOpeningConversion : RevitElementConversion
{
    public Guid WallEntityId { get; }
    public Guid LevelEntityId { get; }

    public RevitWallOpeningConversion(
        ElementId elementId,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid zalsavexId,
        Guid parentZalsavexId,
        Guid? version,
        Guid wallEntityId,
        Guid levelEntityId)
        : base(elementId, changeType, conversionOptions, zalsavexId, parentZalsavexId, version, null) // Pass null for sectionBoxInfo
    {
        // Both Guids are stored without checks.
        WallEntityId = wallEntityId;
        LevelEntityId = levelEntityId;
    }
}
