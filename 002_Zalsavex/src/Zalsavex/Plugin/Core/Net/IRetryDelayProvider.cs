using System;

namespace Zalsavex.Plugin.Core.Net
{
    /// <summary>
    /// Represents an object that determines next retry delay of a failed http request.
    /// </summary>
    public interface IRetryDelayProvider
    {
        /// <summary>
        /// Gets the next retry delay based on the current <see cref="RetryContext"/>.
        /// </summary>
        /// <param name="retryContext">Retry context of the failed attempted request</param>
        /// <returns>The retry delay of the failed attempted request</returns>
        TimeSpan NextDelay(RetryContext retryContext);
    }
}
