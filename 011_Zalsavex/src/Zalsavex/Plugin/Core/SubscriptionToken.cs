using System;
using System.Threading;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Returned by the Subscribe methods; disposing it unsubscribes. The unsubscribe action runs at
/// most once, however often the token is disposed.
/// </summary>
public sealed class SubscriptionToken : IDisposable
{
    private Action? unsubscribe;

    public SubscriptionToken(Action unsubscribe)
    {
        this.unsubscribe = unsubscribe.ThrowIfNull(nameof(unsubscribe));
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref unsubscribe, null)?.Invoke();
    }
}
