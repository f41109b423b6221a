/*
 * JSON shape of a service limit, with enums stored as numbers.
 */
using NodaTime;
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Model
{
    public class ServiceLimit
    {
        public Guid ServiceLimitId { get; set; }
        public uint Feature { get; set; }
        public Int32 Limit { get; set; }
        public uint ResetType { get; set; }
        /// <summary>
        /// NodaTime Period, held as a calendar-style interval.
        /// </summary>
        public Period? ResetInterval { get; set; }
        public bool IsAdditive { get; set; }
    }
}
