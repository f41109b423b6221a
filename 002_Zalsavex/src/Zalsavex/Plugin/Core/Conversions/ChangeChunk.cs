/*
 * Bundles one list of changes with its artifacts and a design object count. It also builds a
 * ChangesBatchResult from that same list.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Conversions
{
    public class ChangeChunk
    {
        public Guid Id { get; }
        public ChangesBatchResult ChangesBatch { get; }
        public List<Change> Changes { get; }
        public IReadOnlyList<Artifact> Artifacts { get; }
        public int DesignAppObjectsCount { get; }

        public ChangeChunk(List<Change> changes, IReadOnlyList<Artifact> artifacts, int designObjectCount)
        {
            // Each construction draws a new random Guid, so two chunks built from identical input
            // still get distinct Ids.
            Id = Guid.NewGuid();
            ChangesBatch = new ChangesBatchResult(changes);
            Changes = changes;
            DesignAppObjectsCount = designObjectCount;
            Artifacts = artifacts;
        }
    }
}
