/*
 * Request bodies for changesets: the full request carries the new and parent ids, the changes,
 * user, project, optional board, name and labels, while the properties request holds only name and
 * labels.
 */
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.REST
{
    public sealed class ChangesetRequest
    {
        public Guid ChangesetId { get; set; }
        /// <summary>
        /// Nullable, so a changeset can be sent with no parent.
        /// </summary>
        public Guid? ParentChangesetId { get; set; }
        public IEnumerable<Change>? Changes { get; set; }

        public string? ChangeByUser { get; set; }
        public long ProjectId { get; set; }
        public Guid? BoardId { get; set; }
        public string? Name { get; set; }
        public List<string>? Labels { get; set; }
    }

    public sealed class ChangesetPropertiesRequest
    {
        public string? Name { get; set; }
        public List<string>? Labels { get; set; }
    }
}
