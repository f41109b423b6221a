using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting
{
    /// <summary>
    /// A flat collection of sheets that are indexed from the scene.
    /// </summary>
    internal sealed class FlatSceneSheetIndex
    {
        /// <summary>
        /// The dictionary is kept by reference and exposed read-only; only FromScene and Empty
        /// create instances.
        /// </summary>
        private FlatSceneSheetIndex(Dictionary<ElementId, DomainSheet> sheets, int changesetVersion)
        {
            Sheets = sheets;
            ChangesetVersion = changesetVersion;
        }

        /// <summary>
        /// Gets an empty sheet index.
        /// </summary>
        public static FlatSceneSheetIndex Empty { get; } = new FlatSceneSheetIndex(new Dictionary<ElementId, DomainSheet>(), 0);

        /// <summary>
        /// Creates an index from the supplied scene.
        /// </summary>
        /// <param name="scene">The scene to index.</param>
        /// <param name="modelId">The Zalsavex model id for the model currently being extracted.</param>
        public static FlatSceneSheetIndex FromScene(IEnumerable<DomainObject> scene, Guid modelId)
        {
            // Both arguments are checked up front so a bad call fails before any sheet is indexed.
            scene.ThrowIfNull(nameof(scene));
            modelId.ThrowIfEmpty(nameof(modelId));

            var sheets = new Dictionary<ElementId, DomainSheet>();
            // Stays 0 when the scene holds no asset matching modelId, the same value Empty
            // reports.
            int changesetVersion = 0;

            foreach (var obj in scene)
            {
                // The model's own asset supplies the changeset version; if several match, the last
                // one in the scene wins.
                if (obj is DomainThreeDModelDynamicAsset model &&
                    model.ObjectId == modelId)
                {
                    changesetVersion = model.ChangesetVersion;
                    continue;
                }

                // Everything other than the model asset and sheets is ignored.
                if (obj is not DomainSheet sheet)
                {
                    continue;
                }

                TryAddSheet(sheet, modelId, sheets);
            }

            return new FlatSceneSheetIndex(sheets, changesetVersion);
        }

        /// <summary>
        /// Gets the sheets from the scene keyed by Revit sheet ElementId.
        /// </summary>
        public IReadOnlyDictionary<ElementId, DomainSheet> Sheets { get; }

        /// <summary>
        /// Gets the changeset version observed while indexing.
        /// </summary>
        public int ChangesetVersion { get; }

        private static void TryAddSheet(
            DomainSheet sheet,
            Guid modelId,
            Dictionary<ElementId, DomainSheet> sheets)
        {
            // Sheets with no object id are dropped, as are sheets parented to a different model;
            // sheets with no parent at all are kept.
            if (sheet.ObjectId == Guid.Empty ||
                (sheet.ParentObjectId.HasValue && sheet.ParentObjectId.Value != modelId))
            {
                return;
            }

            // A missing Revit base counts as 0, so it is rejected together with zero and negative
            // ids.
            long elementId = sheet.ExternalProperties?.RevitObjectBase?.ElementId ?? 0;
            if (elementId <= 0)
            {
                return;
            }

            var oldElementId = elementId.ToElementId();
            // On a duplicate element id the first sheet in scene order is kept and later ones are
            // ignored, so Add never throws.
            if (!sheets.ContainsKey(oldElementId))
            {
                sheets.Add(oldElementId, sheet);
            }
        }
    }
}
