/*
 * Request body holding optional new trial dates for an agreement.
 */
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Rest
{
    public class AgreementPatchRequest
    {
        public DateTime? TrialEndsAt { get; set; }
        public DateTime? TrialCancelledAt { get; set; }
    }
}
