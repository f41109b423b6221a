/*
 * Turns a geometry container pending conversion into a result without doing any further conversion
 * work. Its order number, element, geometry objects, change type, container and options are passed
 * straight to the result, with null as the fifth argument. Convert casts without checking, so it
 * relies on CanConvert having accepted the input first.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class GeometryContainerPendingConverter : IObjectConverter
{
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        return pendingConversion is GeometryContainerPendingConversion;
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var convert = (GeometryContainerPendingConversion)pendingConversion;

        return new GeometryContainerConversionResult(convert.OrderNumber, convert.Element,
            convert.GeometryObjects, convert.ChangeType, null, convert.GeometryContainer, convert.ConversionOptions);
    }
}
