using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Pending Revit <see cref="Viewport"/> element for the sheet set output (sheet via <see cref="Viewport.SheetId"/>, view via <see cref="Viewport.ViewId"/>).
/// </summary>
/// <param name="ViewportId">Revit element id of the viewport element.</param>
/// <param name="SheetId">Element id of the <see cref="ViewSheet"/> from <see cref="Viewport.SheetId"/>.</param>
/// <param name="ViewId">Element id of the view from <see cref="Viewport.ViewId"/>.</param>
/// <param name="SheetZalsavexId">Sheet reference used in the viewport.</param>
/// <param name="ViewportZalsavexId">Stable id for the viewport element.</param>
/// <param name="ChangeType">The change type that reflects the chosen strategy.</param>
internal sealed class SheetSetViewportEntry(ElementId viewportId, ElementId sheetId, ElementId viewId,
    Guid sheetZalsavexId, Guid viewportZalsavexId, DomainChangeType changeType)
{
    /// <summary>
    /// The viewport ties a sheet and a view together; ViewId is the key used to look up the view's
    /// Zalsavex ID.
    /// </summary>
    public ElementId ViewportId { get; } = viewportId;
    public ElementId SheetId { get; } = sheetId;
    public ElementId ViewId { get; } = viewId;
    /// <summary>
    /// SheetZalsavexId is passed as the sheet image reference of the viewport conversion.
    /// </summary>
    public Guid SheetZalsavexId { get; } = sheetZalsavexId;
    /// <summary>
    /// This ID is compared with published viewport IDs; a published viewport missing from this run
    /// is deleted as an orphan.
    /// </summary>
    public Guid ViewportZalsavexId { get; } = viewportZalsavexId;
    public DomainChangeType ChangeType { get; } = changeType;
}
