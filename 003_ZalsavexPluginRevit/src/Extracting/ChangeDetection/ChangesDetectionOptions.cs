using System;
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection
{
    /// <summary>
    /// Per-update inputs of the change detection that are available before the main view is extracted: the
    /// orchestrator flags, the diff against the stored model state, and the elements that changed in the
    /// current session.
    /// </summary>
    public sealed class ChangesDetectionOptions
    {
        public bool ForceUpdate { get; }
        public ImmutableHashSet<ElementId> ModifiedElementsInSession { get; }
        public CategoriesStateDiff CategoriesStateDiff { get; }
        public bool IsZalsavex2 { get; }
        /// <summary>
        /// Guid of the extracted Revit project. It is part of revision-agnostic asset identity, so an asset
        /// saved by one Revit project is never accepted as stable on behalf of another project whose elements
        /// could not be represented. Default Guid means unknown, which is fail-closed.
        /// </summary>
        public Guid ProjectGuid { get; }
        /// <summary>
        /// Save-time candidate Revit-native geometry spooled by the previous revision. Change detection promotes
        /// the candidates of unchanged assets (fingerprint proof) into the durable cache; changed assets stay
        /// dirty. Empty for non-native models.
        /// </summary>
        public NativeGeometryIndex NativeGeometry { get; }

        /// <summary>
        /// This overload has no session changes: the modified set is always empty.
        /// </summary>
        public ChangesDetectionOptions(
            bool forceUpdate,
            CategoriesStateDiff categoriesStateDiff,
            bool isZalsavex2 = false,
            Guid projectGuid = default,
            NativeGeometryIndex nativeGeometry = null)
        {
            ForceUpdate = forceUpdate;
            // Empty rather than null, so consumers can test membership directly.
            ModifiedElementsInSession = ImmutableHashSet<ElementId>.Empty;
            CategoriesStateDiff = categoriesStateDiff;
            IsZalsavex2 = isZalsavex2;
            ProjectGuid = projectGuid;
            // A null index becomes the empty index, so native geometry lookups never have to check
            // for null.
            NativeGeometry = nativeGeometry ?? NativeGeometryIndex.Empty;
        }

        /// <summary>
        /// A null modified set is treated the same as no session changes.
        /// </summary>
        public ChangesDetectionOptions(
            bool forceUpdate,
            ImmutableHashSet<ElementId> modifiedElementsInSession,
            CategoriesStateDiff categoriesStateDiff,
            bool isZalsavex2 = false,
            Guid projectGuid = default,
            NativeGeometryIndex nativeGeometry = null)
        {
            ForceUpdate = forceUpdate;
            // Null becomes empty, matching the other constructor.
            ModifiedElementsInSession = modifiedElementsInSession ?? ImmutableHashSet<ElementId>.Empty;
            CategoriesStateDiff = categoriesStateDiff;
            IsZalsavex2 = isZalsavex2;
            ProjectGuid = projectGuid;
            NativeGeometry = nativeGeometry ?? NativeGeometryIndex.Empty;
        }
    }
}
