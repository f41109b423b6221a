/*
 * Runs queued stream tasks one at a time on a single background loop started in the constructor.
 * The loop blocks on Take until a task arrives, awaits its Start, and hands the result to the
 * task's FinishedAction. A cancelled result discards the tasks still queued. Dispose cancels the
 * token, which ends the wait in Take and stops the loop.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Streaming;

public class StreamTaskScheduler : IDisposable
{
    private readonly ILogger logger;
    private readonly CancellationTokenSource processingTokenSource;
    private bool disposed;
    private BlockingCollection<IStreamTask> pendingTasks;

    public StreamTaskScheduler(ILogger<StreamTaskScheduler>? logger)
    {
        this.logger = logger ?? NullLogger<StreamTaskScheduler>.Instance;
        processingTokenSource = new CancellationTokenSource();
        pendingTasks = new BlockingCollection<IStreamTask>();
        Task.Run(PendingTaskProcessor, processingTokenSource.Token);
    }

    #region IDisposable pattern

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

    #endregion

    public void ScheduleTask(IStreamTask streamTask)
    {
        // Tasks run in the order they are added, because the default BlockingCollection is backed
        // by a FIFO queue.
        pendingTasks.Add(streamTask, processingTokenSource.Token);
    }

    private async void PendingTaskProcessor()
    {
        while (!processingTokenSource.IsCancellationRequested)
        {
            try
            {
                IStreamTask streamTask = pendingTasks.Take(processingTokenSource.Token);
                processingTokenSource.Token.ThrowIfCancellationRequested();

                PublishResult result = await streamTask.Start().ConfigureAwait(false);
                if (result.IsCancelled)
                {
                    // A cancelled task drops everything queued behind it by replacing the
                    // collection; the cancelled task's own FinishedAction still runs next.
                    ClearPendingTasks();
                }
                streamTask.FinishedAction?.Invoke(result);
            }
            // when OperationCanceledException is thrown from pendingTasks.Take(processingTokenSource.Token); or processingTokenSource.Token.ThrowIfCancellationRequested();
            catch (OperationCanceledException)
            {
                logger.LogTrace("TaskScheduler processing canceled. Clearing the queue.");
                ClearPendingTasks();
            }
            // any other exception from pendingTasks.Take(processingTokenSource.Token);
            // or one of the IStreamTask.Start() implementation or the FinishedAction
            catch (Exception ex)
            {
                // The error is logged and the loop continues, so one failing task or callback does
                // not stop later tasks.
                logger.LogError(ex, "Failed to get stream task from queue.");
            }
        }
    }

    private void ClearPendingTasks()
    {
        pendingTasks = new BlockingCollection<IStreamTask>();
    }
}
