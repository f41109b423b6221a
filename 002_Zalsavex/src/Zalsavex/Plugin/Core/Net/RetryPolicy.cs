namespace Zalsavex.Plugin.Core.Net
{
  /// <summary>
  /// Retries attempts 1..maxRetryAttempts with provider-supplied delays. After that, or for attempt
  /// 0, it returns null to stop.
  /// </summary>
  public class RetryPolicy : IRetryPolicy
  {
    /// <summary>
    /// Shared default: power-of-two backoff, 6 retries. The total wait is about 1+2+4+8+16+32 = 63
    /// seconds.
    /// </summary>
    public static readonly IRetryPolicy DefaultExponentialBackoff = new RetryPolicy(new PowerRetryDelayProvider());

    private readonly int maxRetryAttempts;
    private readonly IRetryDelayProvider retryDelayProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="RetryPolicy"/> class.
    /// </summary>
    /// <param name="retryDelayProvider">A retry delay provider.</param>
    /// <param name="maxRetryAttempts">The value of max retry attempts.</param>
    public RetryPolicy(IRetryDelayProvider retryDelayProvider, int maxRetryAttempts = 6)
    {
      retryDelayProvider.ThrowIfNull(nameof(retryDelayProvider));

      // At least one retry is required. Pass a policy-free path to disable retrying.
      if (maxRetryAttempts < 1)
      {
        throw new System.ArgumentOutOfRangeException(nameof(maxRetryAttempts), "Current retry count should be more than 1.");
      }

      this.retryDelayProvider = retryDelayProvider;
      this.maxRetryAttempts = maxRetryAttempts;
    }

    /// <inheritdoc />
    /// <returns>The maximum count of retries attempts.</returns>
    public int MaxRetryAttempts => maxRetryAttempts;

    /// <inheritdoc/>
    public virtual System.TimeSpan? ShouldRetry(RetryContext retryContext)
    {
      if (retryContext.CurrentRetryAttempt >= 1 && retryContext.CurrentRetryAttempt <= maxRetryAttempts)
      {
        return retryDelayProvider.NextDelay(retryContext);
      }

      return null;
    }
  }
}
