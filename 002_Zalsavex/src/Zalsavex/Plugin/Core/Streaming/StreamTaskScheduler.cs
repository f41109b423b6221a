using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Streaming
{
    /// <summary>
    /// Task scheduler which runs tasks sequentially in order they were added.
    /// </summary>
    public class StreamTaskScheduler : IDisposable
    {
        private readonly ILogger logger;
        private readonly CancellationTokenSource processingTokenSource;
        private BlockingCollection<IStreamTask> pendingTasks;

        /// <summary>
        /// Creates new instance of <see cref="StreamTaskScheduler"/>.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        public StreamTaskScheduler(ILogger logger)
        {
            this.logger = logger ?? NullLogger.Instance;
            processingTokenSource = new CancellationTokenSource();
            pendingTasks = new BlockingCollection<IStreamTask>();
            // The processor loop runs on the thread pool for the scheduler's whole lifetime and
            // stops only through processingTokenSource.
            Task.Run(PendingTaskProcessor, processingTokenSource.Token);
        }

        public void Dispose()
        {
            // Cancelling wakes the blocked Take, which lets the loop exit. Tasks still queued are
            // dropped and never run.
            processingTokenSource.Cancel();
            processingTokenSource.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Collects task in separate queue to be ran sequentially.
        /// </summary>
        /// <param name="streamTask">The task to collect.</param>
        public void ScheduleTask(IStreamTask streamTask)
        {
            // Add throws OperationCanceledException once the scheduler has been cancelled.
            pendingTasks.Add(streamTask, processingTokenSource.Token);
        }

        private async void PendingTaskProcessor()
        {
            // This is a never ending task, OperationCanceledException is expected and we hope it is thrown once on task cancel
            while (!processingTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until a task is queued, so tasks run one at a time in the order
                    // they were added.
                    IStreamTask streamTask = pendingTasks.Take(processingTokenSource.Token);
                    processingTokenSource.Token.ThrowIfCancellationRequested();

                    var result = await streamTask.Start().ConfigureAwait(false);

                    // A cancelled result discards every task queued behind it, but FinishedAction
                    // still runs for this task.
                    if (result.IsCancelled)
                    {
                        ClearPendingTasks();
                    }
                    streamTask.FinishedAction?.Invoke(result);
                }
                catch (OperationCanceledException)
                {
                    logger?.LogTrace(
                        "TaskScheduler processing canceled. Clearing the queue.");
                    ClearPendingTasks();
                }
                catch (Exception ex)
                {
                    // Other failures are logged and the loop continues with the next task.
                    logger?.LogError(ex, "Failed to get stream task from queue.");
                }
            }
        }

        private void ClearPendingTasks()
        {
            // Will be cleared once the last element is processed
            pendingTasks = new BlockingCollection<IStreamTask>();
        }
    }
}
