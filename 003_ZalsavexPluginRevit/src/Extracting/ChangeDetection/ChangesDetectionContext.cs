using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Extracting.Extractors;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection
{
    /// <summary>
    /// Everything the <see cref="IChangesDetector"/> needs while deciding whether an element is changed or
    /// modified: detection inputs grouped into <see cref="ChangesDetectionOptions"/>, the section box state, the
    /// id chains of the affected link models and the per-link documents when extracting them.
    /// See <see cref="IChangesDetector"/> for the algorithm description.
    /// </summary>
    public sealed class ChangesDetectionContext
    {
        public ChangesDetectionOptions Options { get; }
        public bool SectionBoxChanged { get; }
        public LinkDocumentOwners LinkOwners { get; }
        /// <summary>
        /// Flat state index of every link document, keyed by the link component's scene node guid. Used by the
        /// bulk state fingerprinting when a link document is affected; nested links are not included.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<Guid, FlatSceneStateIndex> LinkedModels { get; }
        /// <summary>
        /// While a link document is extracted these are the element ids of that link document instead of the
        /// main project.
        /// </summary>
        public ImmutableHashSet<ElementId> CurrentModifiedElements { get; }

        public bool ForceUpdate => Options.ForceUpdate;
        public CategoriesStateDiff CategoriesStateDiff => Options.CategoriesStateDiff;
        public bool IsZalsavex2 => Options.IsZalsavex2;

        /// <param name="linkedModels">
        /// Nested (deeper) link contexts forward only <see cref="LinkOwners"/> and reuse the rest of the context,
        /// so <paramref name="linkedModels"/> is meaningful only for the main view context.
        /// </param>
        public ChangesDetectionContext(
            ChangesDetectionOptions options,
            bool sectionBoxChanged,
            LinkDocumentOwners linkOwners,
            System.Collections.Generic.IReadOnlyDictionary<Guid, FlatSceneStateIndex> linkedModels = null)
        {
            // Options and link owners are required; only linked models may be null.
            options.ThrowIfNull(nameof(options));
            linkOwners.ThrowIfNull(nameof(linkOwners));
            Options = options;
            SectionBoxChanged = sectionBoxChanged;
            LinkOwners = linkOwners;
            // A null map becomes an empty dictionary, so lookups never have to check for null.
            LinkedModels = linkedModels ?? new System.Collections.Generic.Dictionary<Guid, FlatSceneStateIndex>();
            // At the top level the current set is the session's modified elements of the main
            // project.
            CurrentModifiedElements = options.ModifiedElementsInSession;
        }

        /// <summary>
        /// Copies everything from the parent except the current modified set, which is the only
        /// field that differs per link scope.
        /// </summary>
        private ChangesDetectionContext(ChangesDetectionContext parent, ImmutableHashSet<ElementId> currentModifiedElements)
        {
            Options = parent.Options;
            SectionBoxChanged = parent.SectionBoxChanged;
            LinkOwners = parent.LinkOwners;
            LinkedModels = parent.LinkedModels;
            CurrentModifiedElements = currentModifiedElements;
        }

        /// <summary>
        /// Returns a clone of this context scoped to a link document: the changed elements restart empty at the
        /// link document.
        /// </summary>
        public ChangesDetectionContext ForLinks()
        {
            // Element ids of the main project mean nothing inside a link document, so the set
            // starts empty instead of carrying them over.
            return new ChangesDetectionContext(this, currentModifiedElements: ImmutableHashSet<ElementId>.Empty);
        }
    }
}
