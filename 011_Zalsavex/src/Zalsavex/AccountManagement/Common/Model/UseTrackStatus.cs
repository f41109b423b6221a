namespace Zalsavex.AccountManagement.Common.Model;

// How far a service usage record has got in being reported to the external usage tracker.
public enum UseTrackStatus
{
    SuccessfullySentToExternalUsageTracker = 1,
    FailedSentToExternalUsageTracker = 2,
    NoExternalTrackerOfRecordIsSetOnAccount = 3,
    ClaimedFutureUsage = 4,
}
