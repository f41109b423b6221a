/*
 * Exposes a cap on retry attempts and a nullable delay decision for each retry context.
 */
using System;

namespace Zalsavex.Plugin.Core.Net;

public interface IRetryPolicy
{
    int MaxRetryAttempts { get; }

    TimeSpan? ShouldRetry(RetryContext retryContext);
}
