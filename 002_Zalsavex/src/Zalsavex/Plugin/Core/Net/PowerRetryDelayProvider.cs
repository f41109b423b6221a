using System;

namespace Zalsavex.Plugin.Core.Net
{
  /// <summary>
  /// Initializes a new instance of the <see cref="PowerRetryDelayProvider"/> class.
  /// </summary>
  public sealed class PowerRetryDelayProvider : IRetryDelayProvider
  {
    private readonly double baseNumber;

    /// <param name="baseNumber">The base of the duration of the operation retry</param>
    public PowerRetryDelayProvider(double baseNumber = 2.0)
    {
      this.baseNumber = baseNumber;
    }

    /// <inheritdoc />
    public TimeSpan NextDelay(RetryContext retryContext)
    {
      retryContext.ThrowIfNull(nameof(retryContext));
      var currentRetryCount = retryContext.CurrentRetryAttempt;

      // Attempt 0 would give a fractional power, so attempt numbers start at 1.
      if (currentRetryCount < 1)
      {
        throw new ArgumentOutOfRangeException(nameof(retryContext), "Current retry count should be more than 1.");
      }

      // The int cast truncates. With base 1.5, attempt 3 gives 2.25, which becomes 2 seconds.
      return TimeSpan.FromSeconds((int)Math.Pow(baseNumber, currentRetryCount - 1));
    }
  }
}
