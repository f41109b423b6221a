/*
 * Turns a GeometryContainerPendingConversion into a GeometryContainerConversionResult by copying
 * its order number, element, geometry objects, change type, container and options across
 * unchanged, with no Revit calls or main-thread dispatch.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class GeometryContainerPendingConverter : Zalsavex.Plugin.Core.Conversions.Interfaces.IObjectConverter
{
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        return pendingConversion is GeometryContainerPendingConversion;
    }
    
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var geometryContainerConversion = (GeometryContainerPendingConversion)pendingConversion;
        // The cast relies on CanConvert having accepted the input; null fills the result's slot
        // between change type and container.
        return new GeometryContainerConversionResult(geometryContainerConversion.OrderNumber, geometryContainerConversion.Element, geometryContainerConversion.GeometryObjects, geometryContainerConversion.ChangeType, null, geometryContainerConversion.GeometryContainer, geometryContainerConversion.ConversionOptions);
    }
}
