/*
 * Project record with a required numeric ProjectId, plus an optional Guid, organization, name,
 * status, counts, unit settings and audit fields.
 */
using System;
using Almetia.Core.Serialization.Json.Model.Units;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class Project
    {
        /// <summary>
        /// A non-nullable long, so a payload that omits it yields 0.
        /// </summary>
        public long ProjectId { get; set; }
        public Guid? ProjectGuid { get; set; }
        public Guid? OrganizationId { get; set; }
        public string ProjectName { get; set; }
        public int? Status { get; set; }
        public int? NumAssets { get; set; }
        public int? NumBoards { get; set; }
        public int? NumUsers { get; set; }
        public UnitSettings Units { get; set; }
        public DateTime? CreatedTimestamp { get; set; }
        public DateTime? ModifiedTimestamp { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
    }
}
