using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Pending Revit <see cref="ViewSheet"/> or <see cref="View"/> element for the sheet set output.
/// </summary>
/// <param name="ElementId">Revit element id of the sheet or view.</param>
/// <param name="ZalsavexId">Stable GUID derived from the unique id, used as <see cref="SheetAsset.ImageAssetId"/>.</param>
/// <param name="ChangeType">The change type that reflects the chosen strategy.</param>
internal sealed class SheetSetViewEntry(ElementId elementId, Guid zalsavexId, DomainChangeType changeType, bool isSheet)
{
    /// <summary>
    /// IsSheet separates sheets from plain views sharing this entry type.
    /// </summary>
    public ElementId ElementId { get; } = elementId;
    /// <summary>
    /// This ID must equal the published sheet asset's ImageAssetId and the view's value in
    /// ViewAssetZalsavexIds, or viewport links and deletes miss it.
    /// </summary>
    public Guid ZalsavexId { get; } = zalsavexId;
    public DomainChangeType ChangeType { get; } = changeType;
    public bool IsSheet { get; } = isSheet;
}
