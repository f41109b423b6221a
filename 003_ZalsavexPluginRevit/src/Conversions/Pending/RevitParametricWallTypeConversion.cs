/*
 * Queues the conversion of a wall type element with no data beyond the base element conversion.
 * The section box is always passed as null because this constructor takes none.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitParametricWallTypeConversion : RevitElementConversion
{
    public RevitParametricWallTypeConversion(
        ElementId elementId,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid zalsavexId,
        Guid parentZalsavexId,
        Guid? version)
        : base(elementId, changeType, conversionOptions, zalsavexId, parentZalsavexId, version, null)
    {
    }
}
