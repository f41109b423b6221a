/*
 * JSON shape of an organization, used both as converter input and output.
 */
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Model
{
    public class Organization
    {
        /// <summary>
        /// When converting to core, this is ignored by the overload that takes a separate id.
        /// </summary>
        public Guid OrganizationId { get; set; }
        public String? Name { get; set; }
        public Guid? AccountId { get; set; }
        public DateTime? CreatedAt { get; set; }
        public String? CreatedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public String? ModifiedBy { get; set; }

        public Zalsavex.AccountManagement.Common.Model.OrganizationStatus Status { get; set; }
        public int? DefaultProjectRole { get; set; }
    }
}
