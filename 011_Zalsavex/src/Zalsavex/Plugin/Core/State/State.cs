/*
 * Holds one value of type T behind locks and pushes each change to subscribed callbacks. An update
 * that leaves the value equal under the default equality comparer is ignored and notifies no one.
 * Two locks split the work: syncLock guards the value and the subscriber list, and notifyLock
 * serialises each whole update-and-notify sequence so subscribers see changes in the order they
 * were made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Mutable single-value state container. Use for independent facets
/// that don't belong to a compound record.
///
/// Example:
///   var snapshotApplying = new State&lt;bool&gt;(false);
///   snapshotApplying.Update(true);   // start
///   snapshotApplying.Update(false);  // end
///   snapshotApplying.Subscribe(v => toolbarItem.Enabled = !v);
/// </summary>
public class State<T> : IMutableState<T>, IReadOnlyState<T>
{
    private readonly object syncLock = new();
    /// <summary>
    /// Both Update overloads take this lock before syncLock, and that fixed order keeps the two
    /// overloads from deadlocking each other.
    /// </summary>
    private readonly object notifyLock = new();
    private T current;
    private readonly List<Action<T>> subscribers = new();

    public T Current
    {
        get { lock (syncLock) return current; }
    }

    public State(T initial)
    {
        current = initial;
    }

    public void Update(T value)
    {
        lock (notifyLock)
        {
            lock (syncLock)
            {
                if (EqualityComparer<T>.Default.Equals(current, value))
                    return;

                current = value;
            }

            NotifySubscribers(value);
        }
    }

    public void Update(Func<T, T> updater)
    {
        T newValue;
        lock (notifyLock)
        {
            lock (syncLock)
            {
                // The updater runs under syncLock, so reading and replacing the value happen
                // atomically with respect to other updates and to reads of Current.
                newValue = updater(current);
                if (EqualityComparer<T>.Default.Equals(current, newValue))
                    return;

                current = newValue;
            }

            // Notification runs outside syncLock but inside notifyLock, so concurrent updates
            // reach subscribers in the order they were applied.
            NotifySubscribers(newValue);
        }
    }

    public IDisposable Subscribe(Action<T> observer)
    {
        lock (syncLock)
            subscribers.Add(observer);

        // Disposing the token removes the observer; List.Remove drops only the first matching
        // delegate, so a callback subscribed twice needs two disposals.
        return new SubscriptionToken(() =>
        {
            lock (syncLock)
                subscribers.Remove(observer);
        });
    }

    public IDisposable Subscribe<TSelected>(Func<T, TSelected> selector, Action<TSelected> observer)
    {
        var comparer = EqualityComparer<TSelected>.Default;
        // The baseline is the selection taken at subscription time, so the observer is called only
        // after a later update changes the selected value; e.g. with selector v => v > 0 and
        // current 5, an update to 7 selects true again and is skipped.
        TSelected previous = selector(Current);

        return Subscribe(value =>
        {
            var selected = selector(value);
            if (comparer.Equals(previous, selected))
                return;

            previous = selected;
            observer(selected);
        });
    }

    private void NotifySubscribers(T newValue)
    {
        Action<T>[] snapshot;
        // Working from a copy lets subscribers subscribe or unsubscribe during notification
        // without changing this loop.
        lock (syncLock)
            snapshot = subscribers.ToArray();

        foreach (var sub in snapshot)
        {
            // A subscriber that throws is traced and skipped, so the remaining subscribers still
            // receive the value.
            try { sub(newValue); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(
                    "State<{0}> subscriber threw: {1}", typeof(T).Name, ex);
            }
        }
    }
}
