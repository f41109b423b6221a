/*
 * Adds a continuation that logs a faulted task's exception; the returned task finishes normally
 * even when the original faults, so awaiting it never rethrows that fault.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class LoggingExtensions
    {
        public static Task WrapTaskForError(this ILogger logger, Task taskToLogError)
        {
            return taskToLogError.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    logger.LogError(t.Exception, "Task is faulted with the exception.");
            });
        }
    }
}
