/*
 * Finishes a stream task that has nothing to publish. It reports a publish start with zero counts,
 * a successful publish finish and a stream finish, then passes the shared NothingToPublish result
 * to the finished callback if one is set.
 */
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Streaming;

public static class StreamTaskExtensions
{
    public static void CompleteNothingToPublish(this IStreamTask streamTask)
    {
        streamTask.StreamProgressReporter.ReportPublishingStarted(0, 0, streamTask.ConversionType);
        streamTask.StreamProgressReporter.ReportPublishingFinished(streamTask.ConversionType, ConversionStatus.Success);
        streamTask.StreamProgressReporter.ReportStreamFinished(streamTask.ConversionType);
        streamTask.FinishedAction?.Invoke(PublishResult.NothingToPublish);
    }
}
