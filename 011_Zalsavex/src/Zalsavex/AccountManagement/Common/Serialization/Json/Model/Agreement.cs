/*
 * JSON shape of an agreement, filled by AgreementConverter. Dates are copied unchanged and the two
 * flags are snapshots computed when the agreement was converted.
 */
using NodaTime;
using System;
using System.Collections.Generic;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Model
{
    public class Agreement
    {
        public Guid AgreementId { get; set; }
        public Guid AccountId { get; set; }
        public Guid TierId { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? EndsAt { get; set; }
        public DateTime? CancelledAt { get; set; }
        public DateTime? TrialEndsAt { get; set; }
        public DateTime? TrialCancelledAt { get; set; }
        /// <summary>
        /// Null when the core agreement had no service limits.
        /// </summary>
        public IEnumerable<ServiceLimit>? ServiceLimits { get; set; }
        /// <summary>
        /// Computed from the core agreement at conversion time; setting it does not change the
        /// underlying agreement.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsTrialPeriodActive { get; set; }
        public DateTime? CreatedAt { get; set; }
        public String? CreatedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public String? ModifiedBy { get; set; }
    }
}
