/*
 * JSON shape of a pricing tier. Its costs, intervals and service limits are described with plain
 * numbers, NodaTime periods and the JSON service-limit model.
 */
using NodaTime;
using System;
using System.Collections.Generic;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Model
{
    public class Tier
    {
        public Guid TierId { get; set; }
        public String? Name { get; set; }
        public String? Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActiveOffering { get; set; }
        /// <summary>
        /// Nullable, so a tier may carry no base cost at all.
        /// </summary>
        public decimal? BaseCost { get; set; }
        public String? CurrencyCode { get; set; }
        /// <summary>
        /// NodaTime Period, so intervals such as one month are kept as calendar units rather than
        /// fixed durations.
        /// </summary>
        public Period? PaymentInterval { get; set; }
        public uint? CostUnit { get; set; }
        public Period? TrialPeriodInterval { get; set; }
        public IEnumerable<ServiceLimit>? ServiceLimits { get; set; }
        public DateTime? CreatedAt { get; set; }
        public String? CreatedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public String? ModifiedBy { get; set; }

    }
}
