using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Lazily-populated registry of <see cref="State{T}"/> keyed by an identifier
/// (e.g. organization id). Each state is created on first access via the
/// supplied factory and reused on subsequent calls.
/// </summary>
public class StateRegistry<TKey, TValue>
{
    private readonly object syncLock = new object();
    private readonly Dictionary<TKey, State<TValue>> states = new Dictionary<TKey, State<TValue>>();
    private readonly Func<TKey, TValue> factory;
    private readonly Func<TKey, TValue> removedFactory;

    public StateRegistry(Func<TKey, TValue> factory, Func<TKey, TValue> removedFactory = null)
    {
        this.factory = factory;
        // Without a removed factory, removed keys fall back to the regular factory value.
        this.removedFactory = removedFactory ?? factory;
    }

    /// <summary>Returns the existing state for the key or creates one via the factory.</summary>
    public State<TValue> Get(TKey key)
    {
        lock (syncLock)
        {
            if (!states.TryGetValue(key, out var state))
            {
                // The factory runs under the registry lock, so it must not call back into the
                // registry.
                state = new State<TValue>(factory(key));
                states[key] = state;
            }

            return state;
        }
    }

    /// <summary>Returns the existing state without creating one.</summary>
    public bool TryGet(TKey key, out State<TValue> state)
    {
        lock (syncLock)
        {
            return states.TryGetValue(key, out state);
        }
    }

    /// <summary>Removes the state for the key. Subscribers still attached to the removed state will not be notified of further changes.</summary>
    public bool Remove(TKey key)
    {
        State<TValue> removed;
        lock (syncLock)
        {
            if (!states.TryGetValue(key, out removed))
            {
                return false;
            }

            states.Remove(key);
        }

        // Observers of the removed state see the removedFactory's value so
        // they can react appropriately.
        // The per-key state instance stays alive for those observers, but is no longer
        // discoverable through the registry.
        removed.Update(removedFactory(key));
        return true;
    }

    /// <summary>Clears every state from the registry; useful when the entire namespace is reset (e.g. signed out).
    /// Observers of the cleared state instances see removedFactory values so they can react appropriately.
    /// The state instances themselves stay alive for those observers but are no longer discoverable through the registry.</summary>
    public void Clear()
    {
        List<KeyValuePair<TKey, State<TValue>>> snapshot;
        lock (syncLock)
        {
            // The entries are copied and cleared under the lock, and observers are notified
            // afterwards so callbacks cannot deadlock.
            snapshot = states.ToList();
            states.Clear();
        }

        foreach (var kvp in snapshot)
        {
            kvp.Value.Update(removedFactory(kvp.Key));
        }
    }

    /// <summary>Read-only snapshot of the current entries.</summary>
    public IReadOnlyDictionary<TKey, State<TValue>> States
    {
        get
        {
            lock (syncLock)
            {
                // Returns a copy, so callers can enumerate it while the registry changes.
                return states.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }
    }
}
