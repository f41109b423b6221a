using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Change = Almetia.Core.Serialization.Json.Model.Change;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.REST
{
    public sealed class ChangesetResponse
    {
        public long ProjectId { get; set; } // Project Id
        public Guid ChangesetId { get; set; } // Version Id
        public Guid? ParentChangesetId { get; set; }  // parent version
        public IEnumerable<Change>? Changes { get; set; }
        /// <summary>
        /// Optional annotations stored with the changeset.
        /// </summary>
        public ChangesetProperties? Properties { get; set; } // annotations - all the optional stuff people may want to store
        public string? ChangeByUser { get; set; }
        /// <summary>
        /// Not taken from the stored data directly but derived from the changeset Id.
        /// </summary>
        public DateTime Timestamp { get; set; } //This is derived from the Id
    }
}
