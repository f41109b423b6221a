/*
 * Runs an asynchronous operation with a fresh timeout per attempt, retrying failed attempts as the
 * retry policy decides and recording the outcome on the current trace span. Timeouts and
 * unexpected exceptions count as failed attempts, while caller cancellation returns default at
 * once. When the attempt counter passes MaxRetryAttempts a ConstraintException is thrown; a policy
 * that stops earlier yields default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Net;
using OpenTelemetry.Trace;

namespace Zalsavex.Plugin.Core.Utilities
{
	// Task utility helper class
	// It helps to running tasks with time out and retry features
	public class TaskUtilities
	{
		public static async Task<TResult> RunWithRetriesAndTimeout<TResult>(IRetryPolicy retryPolicy, TimeSpan timeout, Func<CancellationToken, Task<TResult>> func, CancellationToken cancellationToken, ILogger logger = null)
		{
			logger ??= NullLogger.Instance;

			var currentSpan = Tracer.CurrentSpan;
			var retryContext = new RetryContext();

			TimeSpan? retryDelay = null;
			do
			{
				// A new timeout source on each pass gives every attempt the full timeout, linked
				// with the caller's token so either one cancels the operation.
				using (var timeoutCancellationTokenSource = new CancellationTokenSource(timeout))
				using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
					timeoutCancellationTokenSource.Token,
					cancellationToken))
				{
					try
					{
						var result = await func(linkedCancellationTokenSource.Token);

						if (retryContext.CurrentRetryAttempt > 1) currentSpan.SetAttribute("retry.attempt.count", retryContext.CurrentRetryAttempt);

						return result;
					}
					catch (OperationCanceledException) when (timeoutCancellationTokenSource.IsCancellationRequested)
					{
						// This filter is checked before the caller-cancellation one, so when both
						// tokens have fired the attempt is treated as a retryable timeout.
						logger.LogTrace($"Time out when executing task.");
					}
					catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
					{
						logger.LogTrace($"Task cancelled.");

						return default;
					}
					catch (Exception ex)
					{
						// Timeouts leave this unchanged, so the policy may still see an earlier
						// attempt's exception.
						retryContext.Exception = ex;

						logger.LogDebug(ex, "Unexpected error when executing task.");
					}

					retryContext.CurrentRetryAttempt++;

					retryDelay = retryPolicy.ShouldRetry(retryContext);

					// A null delay stops retrying; the code after the loop then marks the span as
					// errored and returns default unless the counter already exceeds the limit.
					if (!retryDelay.HasValue) break;

					try
					{
						logger.LogTrace("Retry after {RetryDelay} sec.", retryDelay.Value.TotalSeconds);

						// Only the caller's token can cut this wait short.
						await Task.Delay(retryDelay.Value, cancellationToken);
					}
					catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
					{
						logger.LogTrace($"Task cancelled.");

						return default;
					}
					catch (Exception ex)
					{
						logger.LogError(ex, $"Unexpected error when executing task.");

						currentSpan.SetStatus(Status.Error);

						return default;
					}
				}

			} while (retryContext.CurrentRetryAttempt <= retryPolicy.MaxRetryAttempts);

			currentSpan.SetStatus(Status.Error);

			bool retryExceeded = retryContext.CurrentRetryAttempt > retryPolicy.MaxRetryAttempts;

			currentSpan.SetAttribute("retry.exceeded", retryExceeded);

			if (retryExceeded)
			{
				currentSpan.AddEvent("Max retry limit reached.", new SpanAttributes(new Dictionary<string, object> { { "limit", retryPolicy.MaxRetryAttempts } }));

				throw new ConstraintException("Task was not completed within the maximum number of retry attempts.");
			}

			return default;
		}
	}
}
