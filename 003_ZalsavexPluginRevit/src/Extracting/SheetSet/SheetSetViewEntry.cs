/*
 * Immutable record of one view chosen for publishing: its Revit element, the Zalsavex id it is
 * published under, whether to create or modify it, and whether it is a sheet.
 */
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet
{
    internal sealed class SheetSetViewEntry
    {
        public ElementId ElementId { get; }
        public Guid ZalsavexId { get; }
        public DomainChangeType ChangeType { get; }
        public bool IsSheet { get; }

        public SheetSetViewEntry(ElementId elementId, Guid zalsavexId, DomainChangeType changeType, bool isSheet)
        {
            ElementId = elementId;
            ZalsavexId = zalsavexId;
            ChangeType = changeType;
            IsSheet = isSheet;
        }
    }
}
