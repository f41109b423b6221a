/*
 * Finishes a stream task with nothing to publish: it reports a zero-count successful publish and a
 * finished stream, then passes NothingToPublish to the finished callback if one is set.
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
