/*
 * Runs an async function repeatedly, giving each attempt its own timeout and asking the
 * IRetryPolicy after every failed attempt whether to retry and how long to wait first. Each
 * attempt gets a token linked to both its timeout and the caller's token, so the catch filters can
 * tell a timeout, which is retried, from caller cancellation, which returns default. When the loop
 * ends, the method throws only if the attempt count exceeds MaxRetryAttempts and otherwise returns
 * default.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Net;

namespace Zalsavex.Plugin.Core.Utilities;

public class TaskUtilities
{
    /// <summary>
    /// Runs the task with retries and a timeout.
    /// </summary>
    /// <typeparam name="TResult">The type of the t result.</typeparam>
    /// <param name="retryPolicy">The retry policy.</param>
    /// <param name="timeout">The timeout.</param>
    /// <param name="func">The function.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="logger">The logger.</param>
    /// <exception cref="ConstraintException">Task was not completed within the maximum number of retry attempts.</exception>
    public static async Task<TResult> RunWithRetriesAndTimeout<TResult>(
        IRetryPolicy retryPolicy,
        TimeSpan timeout,
        Func<CancellationToken, Task<TResult>> func,
        CancellationToken cancellationToken,
        ILogger logger = default)
    {
        logger ??= NullLogger.Instance;

        RetryContext retryContext = new();
        while (true)
        {
            // A new source is made on each pass, so every attempt gets the full timeout, and the
            // source is disposed at the end of that pass.
            using var timeoutTokenSource = new CancellationTokenSource(timeout);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token,
                    cancellationToken);

                var result = await func(linkedTokenSource.Token);

                return result;
            }
            catch (OperationCanceledException) when (timeoutTokenSource.IsCancellationRequested)
            {
                // This filter is checked before the caller-cancellation filter, so if both tokens
                // fired the attempt counts as a timeout; the cancellation check at the top of the
                // next pass then returns default.
                logger.LogTrace("Time out when executing task.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                logger.LogTrace("Task cancelled.");
                return default;
            }
            catch (ResultNotReadyException)
            {
                logger.LogTrace("Result not ready, will retry.");
            }
            catch (Exception e)
            {
                // Only unexpected exceptions are recorded, so timeouts and ResultNotReadyException
                // leave the last recorded exception in place for the policy.
                retryContext.Exception = e;

                logger.LogDebug(e, "Unexpected error when executing task.");
            }

            // The counter is raised before the policy is asked, so the first call to ShouldRetry
            // sees attempt 1.
            retryContext.CurrentRetryAttempt++;
            var retryDelay = retryPolicy.ShouldRetry(retryContext);

            if (retryDelay.HasValue)
            {
                try
                {
                    logger.LogTrace("Retry after {RetryDelay} sec.", retryDelay.Value.TotalSeconds);

                    await Task.Delay(retryDelay.Value, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    logger.LogTrace("Task cancelled.");
                    return default;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Unexpected error when executing task.");
                    return default;
                }
            }
            else
            {
                break;
            }

            // With MaxRetryAttempts 3, the fourth failure makes the counter 4, which ends the
            // loop. The delay is awaited before this check, so a wait still comes before the
            // throw.
            if (retryContext.CurrentRetryAttempt > retryPolicy.MaxRetryAttempts)
            {
                break;
            }
        }

        if (retryContext.CurrentRetryAttempt > retryPolicy.MaxRetryAttempts)
        {
            throw new ConstraintException(
                "Task was not completed within the maximum number of retry attempts.");
        }

        return default;
    }
}
