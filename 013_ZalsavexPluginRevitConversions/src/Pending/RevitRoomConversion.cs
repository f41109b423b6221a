using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

/// <summary>
/// Represents the staged conversion for a Revit room element.
/// </summary>
public class RevitRoomConversion : RevitElementConversion
{
    /// <summary>
    /// Gets the Zalsavex entity id of the Revit level that owns the room.
    /// </summary>
    public Guid LevelEntityId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitRoomConversion"/> class.
    /// </summary>
    /// <param name="elementId">The source element id.</param>
    /// <param name="changeType">The staged change type.</param>
    /// <param name="conversionOptions">The conversion options to use.</param>
    /// <param name="zalsavexId">The target Zalsavex object id.</param>
    /// <param name="parentZalsavexId">The target parent Zalsavex object id.</param>
    /// <param name="levelEntityId">The Zalsavex entity id of the owning level.</param>
    /// <param name="version">The optional source version.</param>
    /// <param name="sectionBoxInfo">Optional section box metadata used for cropping.</param>
    public RevitRoomConversion(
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
        // Kept apart from the parent id so a converted room can point at its level even when its
        // parent object is something else.
        LevelEntityId = levelEntityId;
    }
}
