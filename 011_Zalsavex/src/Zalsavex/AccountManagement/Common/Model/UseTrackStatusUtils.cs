/*
 * Supplies the usage-tracking statuses treated as finished, with a variant that also counts
 * claimed future usage.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.AccountManagement.Common.Model;

public static class UseTrackStatusUtils
{
    public static IEnumerable<UseTrackStatus> SuccessfullyCompletedUseTrackStatuses()
    {
        // Failed sends count as completed too. A new set is built on every call, so no two callers
        // share one instance.
        return new HashSet<UseTrackStatus>() {
            UseTrackStatus.SuccessfullySentToExternalUsageTracker,
            UseTrackStatus.FailedSentToExternalUsageTracker,
            UseTrackStatus.NoExternalTrackerOfRecordIsSetOnAccount,
        };
    }

    public static IEnumerable<UseTrackStatus> SuccessfullyCompletedAndClaimedUseTrackStatuses()
    {
        // Append yields a lazy sequence over a fresh three-status set plus ClaimedFutureUsage,
        // giving four statuses.
        return SuccessfullyCompletedUseTrackStatuses().Append( UseTrackStatus.ClaimedFutureUsage );
    }
}
