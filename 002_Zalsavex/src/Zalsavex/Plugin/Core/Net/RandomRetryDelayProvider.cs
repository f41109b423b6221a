/*
 * Returns a random retry delay between minDelay and maxDelay, both inclusive, and ignores the
 * retry context.
 */
using System;

namespace Zalsavex.Plugin.Core.Net
{
  internal class RandomRetryDelayProvider : IRetryDelayProvider
  {
    private readonly TimeSpan minDelay;
    private readonly int delayRange;
    private readonly Random random = new Random();

    public RandomRetryDelayProvider(TimeSpan minDelay, TimeSpan maxDelay)
    {
      this.minDelay = minDelay;
      // The +1 lets Random.Next, whose bound is exclusive, also return maxDelay itself.
      delayRange = (int)(maxDelay - minDelay).Ticks + 1;
    }

    public TimeSpan NextDelay(RetryContext retryContext)
    {
      var deltaMilliseconds = random.Next(delayRange);

      return minDelay.Add(TimeSpan.FromTicks(deltaMilliseconds));
    }
  }
}
