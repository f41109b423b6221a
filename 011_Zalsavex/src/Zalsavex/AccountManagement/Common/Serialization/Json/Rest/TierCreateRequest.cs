/*
 * Request body for creating a tier, with the same fields as the Tier model minus ids and audit
 * data.
 */
using NodaTime;
using System;
using System.Collections.Generic;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Rest
{
    public class TierCreateRequest
    {
        public String? Name { get; set; }
        public String? Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActiveOffering { get; set; }
        public decimal? BaseCost { get; set; }
        public String? CurrencyCode { get; set; }
        public Period? PaymentInterval { get; set; }
        public uint? CostUnit { get; set; }
        public Period? TrialPeriodInterval { get; set; }
        /// <summary>
        /// Uses the JSON ServiceLimit model, so Feature and ResetType arrive as numeric codes.
        /// </summary>
        public IEnumerable<Model.ServiceLimit>? ServiceLimits { get; set; }
    }
}
