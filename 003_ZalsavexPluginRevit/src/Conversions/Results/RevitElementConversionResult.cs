using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

/// <summary>
/// Results of a conversion operation based on a Revit element.
/// </summary>
public class RevitElementConversionResult : ConversionResult
{
    /// <summary>
    /// Revit element used as the source for this conversion
    /// </summary>
    public Autodesk.Revit.DB.Element Element { get; }

    /// <summary>
    /// Results of a conversion process based on a Revit element.
    /// </summary>
    public RevitElementConversionResult(
        List<int> conversionOrder,
        Autodesk.Revit.DB.Element element,
        DomainObjects objects,
        DomainChangeType changeType,
        List<DomainArtifact> artifacts = null,
        bool isDesignAppObject = true
    ) : base(conversionOrder, objects, isDesignAppObject, changeType, artifacts) =>
        Element = element;
}
