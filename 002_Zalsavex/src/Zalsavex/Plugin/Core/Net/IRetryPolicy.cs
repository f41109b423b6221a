using System;

namespace Zalsavex.Plugin.Core.Net
{
    /// <summary>
    /// Represents an entity that defines retry policy to determine if another attempt should be made to obtain the desired response of a http request.
    /// </summary>
    public interface IRetryPolicy
    {
        /// <summary>
        /// Gets the maximum number of new attempts that should be made to get the desired data.
        /// </summary>
        int MaxRetryAttempts { get; }

        /// <summary>
        /// Determines if there should be another attempt to get the desired response, or returns null. If there should be 
        /// another attempt, returns the new delay time, which is the time to wait until attempting again.
        /// </summary>
        /// <param name="retryContext">Context of the failed http request so far</param>
        /// <returns>The new delay until next attempt, or null if there should not be another attempt because retry policy is satisfied</returns>
        TimeSpan? ShouldRetry(RetryContext retryContext);
    }
}
