/*
 * Gives progress reporters a non-null Logger: a missing logger is replaced with
 * NullLogger.Instance, so derived classes can log without null checks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zalsavex.Plugin.Core.Progress
{
    public abstract class StreamProgressReporterBase
    {
        protected StreamProgressReporterBase(ILogger? logger = null)
        {
            Logger = logger ?? NullLogger.Instance;
        }

        protected ILogger Logger { get; }
    }
}
