using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Net;

/// <summary>
/// Lets at most <c>maxCalls</c> calls start within any <c>window</c>; a call over the limit
/// waits (cancellably) until the oldest start leaves the window. Calls that share one instance
/// throttle each other.
/// </summary>
public class SimpleRateLimiter
{
    private readonly int maxCalls;
    private readonly TimeSpan window;
    private readonly Queue<DateTime> starts = new Queue<DateTime>();
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    public SimpleRateLimiter(int maxCalls = 5, TimeSpan? window = null)
    {
        if (maxCalls < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCalls));
        }

        this.maxCalls = maxCalls;
        this.window = window ?? TimeSpan.FromSeconds(1);
    }

    public async Task<T> Invoke<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        action.ThrowIfNull(nameof(action));
        await WaitForSlotAsync(cancellationToken).ConfigureAwait(false);
        return await action().ConfigureAwait(false);
    }

    private async Task WaitForSlotAsync(CancellationToken cancellationToken)
    {
        // Starts are granted one at a time, in order of arrival.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var now = DateTime.UtcNow;
                while (starts.Count > 0 && now - starts.Peek() >= window)
                {
                    starts.Dequeue();
                }

                if (starts.Count < maxCalls)
                {
                    starts.Enqueue(now);
                    return;
                }

                await Task.Delay(starts.Peek() + window - now, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
