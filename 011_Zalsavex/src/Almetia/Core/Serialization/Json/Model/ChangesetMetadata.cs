/*
 * Carries one changeset's header data and its Change entries; ParentChangesetId is nullable, so a
 * changeset can be recorded without a parent link.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class ChangesetMetadata
    {
        public Guid ChangesetId { get; set; }
        public Guid? ParentChangesetId { get; set; }
        public string ChangeByUser { get; set; }
        public DateTime Timestamp { get; set; }
        public long ProjectId { get; set; }
        public IEnumerable<int> ObjectTypes { get; set; }
        public ChangesetProperties Properties {get; set;}
        public IEnumerable<Change> Changes { get; set; }
    }
}
