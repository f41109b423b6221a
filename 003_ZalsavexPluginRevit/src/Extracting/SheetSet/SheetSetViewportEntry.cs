/*
 * Immutable record of one viewport on a sheet. It holds the Revit ids of the viewport, its sheet
 * and the view it shows, plus the Zalsavex ids and change type used for publishing.
 */
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet
{
    internal sealed class SheetSetViewportEntry
    {
        public ElementId ViewportId { get; }
        public ElementId SheetId { get; }
        /// <summary>
        /// The creator looks this up in ViewAssetZalsavexIds to find the view asset the viewport
        /// points at.
        /// </summary>
        public ElementId ViewId { get; }
        public Guid SheetZalsavexId { get; }
        /// <summary>
        /// Compared with viewports in the previous scene to decide which of them are orphans.
        /// </summary>
        public Guid ViewportZalsavexId { get; }
        public DomainChangeType ChangeType { get; }

        public SheetSetViewportEntry(
            ElementId viewportId,
            ElementId sheetId,
            ElementId viewId,
            Guid sheetZalsavexId,
            Guid viewportZalsavexId,
            DomainChangeType changeType)
        {
            ViewportId = viewportId;
            SheetId = sheetId;
            ViewId = viewId;
            SheetZalsavexId = sheetZalsavexId;
            ViewportZalsavexId = viewportZalsavexId;
            ChangeType = changeType;
        }
    }
}
