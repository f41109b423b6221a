using System;

namespace Zalsavex.Plugin.Core.Net
{
  /// <summary>
  /// Initializes a new instance of the <see cref="ConstantRetryDelayProvider"/> class.
  /// </summary>
  /// <param name="delay">The time during which the operation will be retried</param>
  public sealed class ConstantRetryDelayProvider(TimeSpan delay) : IRetryDelayProvider
  {
    /// <summary>
    /// The same delay is returned on every attempt, and the context is ignored.
    /// </summary>
    private readonly TimeSpan delay = delay;

    /// <inheritdoc />
    public TimeSpan NextDelay(RetryContext retryContext)
    {
      return delay;
    }
  }
}
