/*
 * Computes the wait before the next retry from a retry context.
 */
using System;

namespace Zalsavex.Plugin.Core.Net;

public interface IRetryDelayProvider
{
    TimeSpan NextDelay(RetryContext retryContext);
}
