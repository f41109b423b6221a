/*
 * JSON shape of an account as produced by AccountConverter. Enum-backed fields hold numeric codes,
 * and agreement-derived fields stay null when no agreement was supplied.
 */
using System;
using System.Collections.Generic;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Model
{
    public class Account
    {
        public Guid AccountId { get; set; }
        public String? Name { get; set; }
        public String? ExternalPaymentProcessorId { get; set; }
        /// <summary>
        /// Numeric PaymentProcessor value; the converter writes None's number when the core value
        /// is unset.
        /// </summary>
        public uint? ExternalPaymentProcessor { get; set; }
        public String? ExternalPaymentStatus { get; set; }
        public bool IsPaymentCurrent { get; set; }
        public Guid? ExternalUsageTrackerId { get; set; }
        public uint? ExternalUsageTracker { get; set; }
        public Guid? AgreementId { get; set; }
        /// <summary>
        /// Null when no agreement was given to the converter.
        /// </summary>
        public bool? IsRecoveryRequired { get; set; }
        /// <summary>
        /// These id lists are null unless the caller passed them to the converter.
        /// </summary>
        public IEnumerable<Guid>? OrganizationIds { get; set; }
        public IEnumerable<Int64>? ProjectIds { get; set; }
        public IEnumerable<Guid>? OwnerUserIds { get; set; }
        public DateTime? CreatedAt { get; set; }
        public String? CreatedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public String? ModifiedBy { get; set; }
    }
}
