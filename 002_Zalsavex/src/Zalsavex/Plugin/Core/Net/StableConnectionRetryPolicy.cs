/*
 * A RetryPolicy subclass with unchanged behaviour, plus a shared instance using base-2 power
 * delays and six attempts.
 */
namespace Zalsavex.Plugin.Core.Net
{
  public class StableConnectionRetryPolicy(IRetryDelayProvider retryDelayProvider, int maxRetryAttempts = 6) : RetryPolicy(retryDelayProvider, maxRetryAttempts)
  {
    public static readonly IRetryPolicy StableConnectionExponentialBackoff =
      new StableConnectionRetryPolicy(new PowerRetryDelayProvider());
  }
}
