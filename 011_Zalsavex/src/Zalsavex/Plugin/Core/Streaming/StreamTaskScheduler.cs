/*
 * Runs queued stream tasks one at a time on a background loop that the constructor starts.
 * ScheduleTask adds to a blocking queue. The loop takes each task, awaits it, and invokes its
 * finished callback with the result. All tasks still queued are discarded when a task reports
 * cancellation or the loop itself is cancelled. Dispose cancels the shared token, which ends the
 * loop and makes later ScheduleTask calls fail.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Utilities;
using System.Collections.Concurrent;

namespace Zalsavex.Plugin.Core.Streaming;

public class StreamTaskScheduler : IDisposable
{
    private readonly ILogger logger;
    private readonly CancellationTokenSource processingTokenSource;

    private BlockingCollection<IStreamTask> pendingTasks;
    private bool disposed;

    public StreamTaskScheduler(ILogger<StreamTaskScheduler> logger)
    {
        this.logger = logger ?? NullLogger<StreamTaskScheduler>.Instance;
        processingTokenSource = new CancellationTokenSource();
        pendingTasks = new BlockingCollection<IStreamTask>();

        // The method is passed to Task.Run as an Action and the returned task is discarded, so the
        // loop is never awaited and reports problems only through its own logging.
        _ = Task.Run(PendingTaskProcessor, processingTokenSource.Token);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        processingTokenSource.Cancel();
        processingTokenSource.Dispose();
        GC.SuppressFinalize(this);
    }

    public void ScheduleTask(IStreamTask streamTask)
    {
        pendingTasks.Add(streamTask, processingTokenSource.Token);
    }

    private async void PendingTaskProcessor()
    {
        while (!processingTokenSource.IsCancellationRequested)
        {
            try
            {
                var streamTask = pendingTasks.Take(processingTokenSource.Token);
                processingTokenSource.Token.ThrowIfCancellationRequested();
                var result = await streamTask.Start().ConfigureAwait(false);
                if (result.IsCancelled)
                {
                    // A cancelled task drops everything queued behind it, but its own finished
                    // callback still runs below.
                    ClearPendingTasks();
                }
                streamTask.FinishedAction?.Invoke(result);
            }
            catch (OperationCanceledException)
            {
                logger.LogTrace("TaskScheduler processing canceled. Clearing the queue.");
                ClearPendingTasks();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get stream task from queue.");
            }
        }
    }

    private void ClearPendingTasks()
    {
        // The queue is replaced instead of drained; the loop's next Take reads the new instance.
        pendingTasks = new BlockingCollection<IStreamTask>();
    }
}
