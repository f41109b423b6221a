/*
 * Exposes a current value and subscriptions to the whole value or a selected projection. Each
 * subscription returns an IDisposable handle.
 */
using System;

namespace Zalsavex.Plugin.Core.State;

public interface IReadOnlyState<T>
{
    T Current { get; }

    IDisposable Subscribe(Action<T> observer);

    IDisposable Subscribe<TSelected>(
        Func<T, TSelected> selector,
        Action<TSelected> observer);
}
