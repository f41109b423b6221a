/*
 * Keeps one value of T and pushes each real change to subscribed callbacks. Update takes
 * notifyLock and then syncLock. It replaces the value only when the default equality comparer sees
 * a difference, and then releases syncLock. It notifies a copy of the subscriber list while still
 * holding notifyLock, so notifications from different threads arrive in update order. Subscribe
 * and Current take only syncLock, so a callback may read the value or subscribe without waiting
 * for the running notification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Writable root of the reactive state graph. Components receive either
/// <see cref="IReadOnlyState{T}"/> (consume) or <see cref="IMutableState{T}"/>
/// (own) based on their role.
/// </summary>
public class State<T> : IMutableState<T>
{
    private readonly object syncLock = new object();
    /// <summary>
    /// Serializes whole update-and-notify sequences and is always taken before syncLock.
    /// </summary>
    private readonly object notifyLock = new object();
    private readonly List<Action<T>> subscribers = new List<Action<T>>();
    private T current;

    public State(T initial)
    {
        current = initial;
    }

    public T Current
    {
        get
        {
            lock (syncLock)
            {
                return current;
            }
        }
    }

    public void Update(T value)
    {
        lock (notifyLock)
        {
            lock (syncLock)
            {
                if (EqualityComparer<T>.Default.Equals(current, value))
                {
                    return;
                }

                current = value;
            }

            NotifySubscribers(value);
        }
    }

    public void Update(Func<T, T> updater)
    {
        T next;
        lock (notifyLock)
        {
            lock (syncLock)
            {
                // The updater runs under both locks, so it sees the latest value, and no update
                // from another thread runs until it returns.
                next = updater(current);
                if (EqualityComparer<T>.Default.Equals(current, next))
                {
                    return;
                }

                current = next;
            }

            NotifySubscribers(next);
        }
    }

    public IDisposable Subscribe(Action<T> observer)
    {
        lock (syncLock)
        {
            subscribers.Add(observer);
        }

        // Disposing the token removes this delegate; if the same delegate was added twice,
        // List.Remove drops one occurrence per dispose.
        return new SubscriptionToken(() =>
                                     {
                                         lock (syncLock)
                                         {
                                             subscribers.Remove(observer);
                                         }
                                     });
    }

    public IDisposable Subscribe<TSelected>(Func<T, TSelected> selector, Action<TSelected> observer)
    {
        var comparer = EqualityComparer<TSelected>.Default;
        // The baseline is taken at subscribe time, so only later changes of the selected part call
        // observer. For example, with a selector that picks IsRemoved, an update that changes only
        // SubscriptionStatus is skipped.
        var previous = selector(Current);

        return Subscribe(value =>
                         {
                             var next = selector(value);
                             if (!comparer.Equals(previous, next))
                             {
                                 previous = next;
                                 observer(next);
                             }
                         });
    }

    private void NotifySubscribers(T newValue)
    {
        List<Action<T>> snapshot;
        lock (syncLock)
        {
            // The copy lets callbacks subscribe or unsubscribe during the loop without changing
            // the list being enumerated.
            snapshot = subscribers.ToList();
        }

        foreach (var observer in snapshot)
        {
            try
            {
                observer(newValue);
            }
            catch (Exception ex)
            {
                // Swallow per-subscriber so a buggy observer cannot break others.
                Trace.TraceError($"State<{typeof(T).Name}> subscriber threw: {ex}");
            }
        }
    }
}
