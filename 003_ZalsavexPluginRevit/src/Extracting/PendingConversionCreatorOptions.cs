/*
 * Carries the settings a pending conversion creator reads: the 3D conversion options, whether to
 * create an asset, the elements modified in the session, a clear-document-asset flag, an optional
 * flat scene state and a project guid. The second constructor accepts a mutable HashSet and copies
 * it into an immutable set, so later changes to the caller's set do not reach these options.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Zalsavex.Plugin.Revit.Extracting
{
    public sealed class PendingConversionCreatorOptions
    {
        public Guid ProjectGuid { get; }

        public Revit3DConversionOptions ConversionOptions { get; }

        public bool ShouldCreateAsset { get; }

        public ImmutableHashSet<ElementId> ModifiedElementsInSession { get; }

        public bool IsClearDocumentAsset { get; }

        public IReadOnlyList<DomainObject>? FlatSceneState { get; }

        public PendingConversionCreatorOptions(
            Revit3DConversionOptions conversionOptions,
            bool shouldCreateAsset,
            ImmutableHashSet<ElementId> modifiedElementsInSession,
            bool isClearDocumentAsset = false,
            IReadOnlyList<DomainObject>? flatSceneState = null,
            Guid projectGuid = default)
        {
            // When they are not given, projectGuid stays Guid.Empty, flatSceneState stays null and
            // isClearDocumentAsset stays false.
            ProjectGuid = projectGuid;
            ConversionOptions = conversionOptions;
            ShouldCreateAsset = shouldCreateAsset;
            ModifiedElementsInSession = modifiedElementsInSession;
            IsClearDocumentAsset = isClearDocumentAsset;
            FlatSceneState = flatSceneState;
        }

        public PendingConversionCreatorOptions(
            Revit3DConversionOptions conversionOptions,
            bool shouldCreateAsset,
            HashSet<ElementId> modifiedElementsInSession,
            bool isClearDocumentAsset = false,
            IReadOnlyList<DomainObject>? flatSceneState = null,
            Guid projectGuid = default)
            : this(
                conversionOptions,
                shouldCreateAsset,
                modifiedElementsInSession.ToImmutableHashSet(),
                isClearDocumentAsset,
                flatSceneState,
                projectGuid)
        {
        }
    }
}
