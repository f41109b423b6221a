using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Pending Revit <see cref="AnnotationSymbol"/> element from the sheet set for annotation conversion.
/// </summary>
/// <param name="AnnotationSymbolElementId">The Revit element ID of the annotation symbol.</param>
/// <param name="Name">Viewport label.</param>
/// <param name="AnnotationZalsavexId">Stable Guid used as external id of the pending conversion.</param>
/// <param name="ContainerZalsavexId">Sheet zalsavex id used as the container reference.</param>
/// <param name="ViewReferenceId">View zalsavex id used as annotated view reference.</param>
internal sealed class SheetSetAnnotationSymbolEntry
{
    public ElementId AnnotationSymbolElementId { get; }
    public string ExternalId { get; }
    public string Name { get; }
    public Guid AnnotationZalsavexId { get; }
    public Guid ContainerZalsavexId { get; }
    public Guid ViewReferenceId { get; }

    public SheetSetAnnotationSymbolEntry(ElementId annotationSymbolElementId, string name, Guid sheetSetAssetId, string externalIdSuffix,
        Guid containerZalsavexId, Guid viewReferenceId)
    {
        AnnotationSymbolElementId = annotationSymbolElementId;
        Name = name;
        // The external ID combines the element, the sheet set asset and the suffix, so one symbol
        // used in two contexts with different suffixes gets two distinct IDs.
        ExternalId = annotationSymbolElementId.ToExternalId(sheetSetAssetId, externalIdSuffix);
        // The Zalsavex ID is derived from the external ID, so identical inputs always give the same
        // ID and the creator can match it against published annotations.
        AnnotationZalsavexId = ExternalId.ToStableGuid();
        ContainerZalsavexId = containerZalsavexId;
        ViewReferenceId = viewReferenceId;
    }
}
