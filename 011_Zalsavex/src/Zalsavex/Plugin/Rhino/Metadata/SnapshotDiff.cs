/*
 * Holds the result of comparing two snapshots: created, modified and deleted records keyed by
 * Guid.
 */
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Rhino.Metadata;

internal class SnapshotDiff
{
    public Dictionary<Guid, Snapshot> Created { get; } = new();
    public Dictionary<Guid, Snapshot> Modified { get; } = new();
    public Dictionary<Guid, Snapshot> Deleted { get; } = new();
}
