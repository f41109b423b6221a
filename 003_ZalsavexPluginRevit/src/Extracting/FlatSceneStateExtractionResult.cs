/*
 * Holds the result of a flat scene state extraction: the index built over the objects, the flat
 * list of domain objects, and the changes made on the Zalsavex side.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting
{
    public sealed class FlatSceneStateExtractionResult
    {
        public FlatSceneStateIndex Index { get; }

        public IReadOnlyList<DomainObject> FlatSceneState { get; }

        public ZalsavexSideChanges ZalsavexSideChanges { get; }

        public FlatSceneStateExtractionResult(
            FlatSceneStateIndex index,
            IReadOnlyList<DomainObject> flatSceneState,
            ZalsavexSideChanges? zalsavexSideChanges = null)
        {
            Index = index;
            FlatSceneState = flatSceneState;
            // When no side changes are passed, an object built from two empty arrays is stored
            // instead, so readers such as the change handler can loop over it without checking for
            // null.
            ZalsavexSideChanges = zalsavexSideChanges
                ?? new ZalsavexSideChanges(Array.Empty<DomainObject>(), Array.Empty<DomainObject>());
        }
    }
}
