/*
 * Tests the retry policy, the retry helper with a per-attempt timeout, the policy's ExecuteAsync
 * and SimpleRateLimiter. FastPolicy's constant 1 ms delay keeps the retry tests quick, so their
 * timing depends only on the attempt count.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Tests;

public class RetryAndRateLimitTests
{
    /// <summary>
    /// Allows 3 retries after the first attempt, so a call that always fails runs 4 times, as
    /// ExecuteAsync shows below.
    /// </summary>
    private static readonly IRetryPolicy FastPolicy = new RetryPolicy(new ConstantRetryDelayProvider(TimeSpan.FromMilliseconds(1)), maxRetryAttempts: 3);

    [Fact]
    public void PolicyRetriesWithPowerDelaysUpToItsLimit()
    {
        var policy = new RetryPolicy(new PowerRetryDelayProvider(), maxRetryAttempts: 3);

        // The power provider waits 1 s for attempt 1 and 4 s for attempt 3. Attempt 4 is past the
        // limit of 3, so ShouldRetry returns null, which means stop.
        Assert.Equal(TimeSpan.FromSeconds(1), policy.ShouldRetry(new RetryContext { CurrentRetryAttempt = 1 }));
        Assert.Equal(TimeSpan.FromSeconds(4), policy.ShouldRetry(new RetryContext { CurrentRetryAttempt = 3 }));
        Assert.Null(policy.ShouldRetry(new RetryContext { CurrentRetryAttempt = 4 }));
        // A limit of zero is rejected when the policy is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RetryPolicy(new PowerRetryDelayProvider(), maxRetryAttempts: 0));
    }

    [Fact]
    public async Task RunWithRetriesReturnsFirstSuccessAndGivesUpAfterTheLimit()
    {
        var calls = 0;
        // The first two calls throw and the third succeeds, so the result comes after 3 calls.
        var result = await TaskUtilities.RunWithRetriesAndTimeout(FastPolicy, TimeSpan.FromSeconds(5), _ =>
        {
            calls++;
            return calls < 3 ? throw new HttpRequestException("down") : Task.FromResult("ok");
        }, CancellationToken.None);
        Assert.Equal("ok", result);
        Assert.Equal(3, calls);

        // When every attempt fails, the helper throws ConstraintException rather than the last
        // HttpRequestException.
        await Assert.ThrowsAsync<ConstraintException>(() => TaskUtilities.RunWithRetriesAndTimeout<string>(FastPolicy, TimeSpan.FromSeconds(5),
            _ => throw new HttpRequestException("down"), CancellationToken.None));
    }

    [Fact]
    public async Task RunWithRetriesRetriesAnAttemptThatTimesOut()
    {
        var calls = 0;
        // The first attempt waits on its token until the 50 ms timeout cancels it; that attempt is
        // retried, and the second returns 2.
        var result = await TaskUtilities.RunWithRetriesAndTimeout(FastPolicy, TimeSpan.FromMilliseconds(50), async token =>
        {
            if (++calls == 1)
            {
                await Task.Delay(Timeout.Infinite, token);
            }

            return calls;
        }, CancellationToken.None);

        Assert.Equal(2, result);
    }

    [Fact]
    public async Task ExecuteAsyncRetriesFailuresButNotCancellation()
    {
        var calls = 0;
        // The first call throws and the second returns 2.
        var result = await FastPolicy.ExecuteAsync(_ => ++calls < 2 ? throw new IOException("reset") : Task.FromResult(calls), "op", NullLogger.Instance, CancellationToken.None);
        Assert.Equal(2, result);

        calls = 0;
        // One attempt plus 3 retries gives 4 calls, and then the original IOException reaches the
        // caller.
        await Assert.ThrowsAsync<IOException>(() => FastPolicy.ExecuteAsync<int>(_ => { calls++; throw new IOException("reset"); }, "op", NullLogger.Instance, CancellationToken.None));
        Assert.Equal(4, calls);

        using var cts = new CancellationTokenSource();
        calls = 0;
        // The caller's own token is cancelled, so the OperationCanceledException is passed on
        // after a single call instead of being retried.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FastPolicy.ExecuteAsync<int>(_ =>
        {
            calls++;
            cts.Cancel();
            throw new OperationCanceledException(cts.Token);
        }, "op", NullLogger.Instance, cts.Token));
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task RateLimiterDelaysCallsBeyondTheWindowAndHonoursCancellation()
    {
        // Two calls per 300 ms: the first two run at once and the third waits until a slot frees,
        // so the elapsed time is checked against 250 ms.
        var limiter = new SimpleRateLimiter(maxCalls: 2, window: TimeSpan.FromMilliseconds(300));
        var watch = Stopwatch.StartNew();
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(i, await limiter.Invoke(() => Task.FromResult(i), CancellationToken.None));
        }

        Assert.True(watch.ElapsedMilliseconds >= 250, $"third call started after {watch.ElapsedMilliseconds} ms");

        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(20));
        // This call uses a free slot and fills the window again. The next call would have to wait
        // far longer than the 20 ms before cts cancels, so its wait ends in
        // OperationCanceledException.
        await limiter.Invoke(() => Task.FromResult(0), CancellationToken.None);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => limiter.Invoke(() => Task.FromResult(0), cts.Token));
    }
}
