using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet
{
    /// <summary>
    /// An annotation symbol on a sheet whose Zalsavex id is derived, not stored, so it stays the same
    /// across runs.
    /// </summary>
    internal sealed class SheetSetAnnotationSymbolEntry
    {
        public ElementId AnnotationSymbolElementId { get; }
        public string Name { get; }
        public Guid AnnotationZalsavexId { get; }
        public Guid ContainerZalsavexId { get; }
        public Guid ViewReferenceId { get; }
        public string ExternalId { get; }

        public SheetSetAnnotationSymbolEntry(
            ElementId annotationSymbolElementId,
            string name,
            Guid sheetSetAssetId,
            string externalIdSuffix,
            Guid containerZalsavexId,
            Guid viewReferenceId)
        {
            AnnotationSymbolElementId = annotationSymbolElementId;
            Name = name;
            // The external id combines the element id, the sheet set asset id and a suffix, so one
            // element can get different ids in different sheet sets or under different suffixes.
            ExternalId = annotationSymbolElementId.ToExternalId(sheetSetAssetId, externalIdSuffix);
            // Hashing the external id gives the same Zalsavex id each run, which lets the creator
            // find it in the previous scene and choose modify instead of create.
            AnnotationZalsavexId = ExternalId.ToStableGuid();
            ContainerZalsavexId = containerZalsavexId;
            ViewReferenceId = viewReferenceId;
        }
    }
}
