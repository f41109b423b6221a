using Almetia.Core.Serialization.Json.Model.Units;
using System;

namespace Almetia.Core.Serialization.Json.REST
{
    public sealed class ProjectCreateRequest
    {
        public string? ProjectName { get; set; }
        public UnitSettings? Units { get; set; }
        public Guid? OrganizationId { get; set; }
        public Guid? DefaultBoardId { get; set; }
    }

    public sealed class ProjectCopyRequest
    {
        public string? ProjectName { get; set; }
        /// <summary>
        /// When null, the latest changeset is copied.
        /// </summary>
        public Guid? ChangesetId { get; set; } //copies the latest if none is specified
        public Guid? OrganizationId { get; set; }
    }

    public sealed class ProjectResetRequest
    {
        /// <summary>
        /// When null, the project is reset to its latest changeset.
        /// </summary>
        public Guid? ChangesetId { get; set; } //resets to the latest if none is specified
    }
}
