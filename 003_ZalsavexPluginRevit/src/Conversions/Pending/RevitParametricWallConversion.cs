/*
 * Extends the element conversion with the wall's type, base level and top level entity Guids, plus
 * both level elevations. Everything else goes to the base, with the section box optional and null
 * when omitted.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitParametricWallConversion : RevitElementConversion
{
    public Guid WallTypeEntityId { get; }
    public Guid BaseLevelEntityId { get; }
    /// <summary>
    /// No unit change happens here; the value is stored exactly as passed.
    /// </summary>
    public double BaseLevelElevationMeters { get; }
    public Guid TopLevelEntityId { get; }
    public double TopLevelElevationMeters { get; }

    public RevitParametricWallConversion(
        ElementId elementId, 
        DomainChangeType changeType, 
        Revit3DConversionOptions conversionOptions, 
        Guid zalsavexId, 
        Guid parentZalsavexId, 
        Guid? version, 
        Guid wallTypeEntityId,
        Guid baseLevelEntityId,
        double baseLevelElevationMeters,
        Guid topLevelEntityId,
        double topLevelElevationMeters,
        RevitSectionBoxInfo? sectionBoxInfo = null) 
        : base(elementId, changeType, conversionOptions, zalsavexId, parentZalsavexId, version, sectionBoxInfo)
    {
        // None of the five values is checked, so Guid.Empty ids and any pair of elevations,
        // including a top below the base, are accepted.
        WallTypeEntityId = wallTypeEntityId;
        BaseLevelEntityId = baseLevelEntityId;
        BaseLevelElevationMeters = baseLevelElevationMeters;
        TopLevelEntityId = topLevelEntityId;
        TopLevelElevationMeters = topLevelElevationMeters;
    }
}
