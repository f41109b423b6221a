using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Keyed collection of <see cref="State{T}"/> instances.
/// Entries are created on first access via <see cref="Get"/> and persist
/// until explicitly removed or cleared.
/// </summary>
public class StateRegistry<TKey, TValue>
{
    private readonly object syncLock = new();
    private readonly Dictionary<TKey, State<TValue>> states = new();
    private readonly Func<TKey, TValue> factory;
    private readonly Func<TKey, TValue> removedFactory;

    public IReadOnlyDictionary<TKey, State<TValue>> States
    {
        // Returns a copy, so callers can enumerate without holding the lock; the State objects in
        // it are shared.
        get { lock (syncLock) return states.ToDictionary(kvp => kvp.Key, kvp => kvp.Value); }
    }

    /// <param name="factory">Produces the initial state value when a key is first accessed via <see cref="Get"/>.</param>
    /// <param name="removedFactory">Produces the value applied when a state is removed via <see cref="Remove"/>
    /// or <see cref="Clear"/>. If <c>null</c>, falls back to <paramref name="factory"/>.</param>
    public StateRegistry(Func<TKey, TValue> factory, Func<TKey, TValue>? removedFactory = null)
    {
        this.factory = factory;
        this.removedFactory = removedFactory ?? factory;
    }

    /// <summary>
    /// Returns the state for the given key, creating it on first access.
    /// The state persists until explicitly removed.
    /// </summary>
    public State<TValue> Get(TKey key)
    {
        lock (syncLock)
        {
            // Get creates entries, so every key read this way stays until Remove or Clear.
            if (!states.TryGetValue(key, out var state))
            {
                state = new State<TValue>(factory(key));
                states[key] = state;
            }
            return state;
        }
    }

    public bool TryGet(TKey key, out State<TValue>? state)
    {
        lock (syncLock)
            return states.TryGetValue(key, out state);
    }

    /// <summary>
    /// Marks the state as removed via <see cref="State{T}.Update(T)"/> (so subscribers are notified),
    /// then removes it from the registry.
    /// </summary>
    public bool Remove(TKey key)
    {
        State<TValue> state;
        lock (syncLock)
        {
            if (!states.TryGetValue(key, out state))
                return false;

            // The entry leaves the dictionary before subscribers are notified, so a Get from a
            // callback creates a new state for the key.
            states.Remove(key);
        }

        // Subscribers of the removed State get the removed value; a later Get returns a different
        // instance.
        state.Update(removedFactory(key));
        return true;
    }

    /// <summary>
    /// Marks all states as removed via <see cref="State{T}.Update(T)"/> (so subscribers are notified),
    /// then clears the registry.
    /// </summary>
    public void Clear()
    {
        List<KeyValuePair<TKey, State<TValue>>> snapshot;
        lock (syncLock)
        {
            // The copy is taken under the lock, but notifications run outside it to avoid calling
            // subscribers while locked.
            snapshot = states.ToList();
            states.Clear();
        }

        foreach (var kvp in snapshot)
            kvp.Value.Update(removedFactory(kvp.Key));
    }
}
