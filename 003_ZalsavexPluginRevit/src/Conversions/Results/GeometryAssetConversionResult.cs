/*
 * Geometry container conversion result that also carries pending conversions, exposing them
 * through IPendingConversionResult; all other arguments go to the base constructor unchanged.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

internal class GeometryAssetConversionResult : GeometryContainerConversionResult, IPendingConversionResult
{
    public IEnumerable<IPendingConversion> PendingConversions { get; }

    public GeometryAssetConversionResult(
        List<int> conversionOrder,
        Element element,
        DomainObjects objects,
        DomainChangeType changeType,
        List<DomainArtifact> artifacts,
        IGeometryContainerNode geometryContainer,
        List<IPendingConversion> pendingConversions,
        Revit3DConversionOptions conversionOptions) : base(conversionOrder, element, objects, changeType, artifacts, geometryContainer, conversionOptions)
    {
        // The caller's list is stored by reference, so later changes to it remain visible through
        // this property.
        PendingConversions = pendingConversions;
    }
}
