/*
 * Holds received entities in memory per model key, keyed by parsed entity id, and lets readers
 * watch a model. A watcher first gets a snapshot of the stored entities, then every later Add
 * through its own unbounded channel until Complete ends it. ModelsStore creates one ModelStore per
 * key on demand and counts each Add across all of them, invoking an optional callback each time.
 * Each ModelStore guards its map and watcher list with one lock, and channel writes happen after
 * the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using Almetia.Core;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Transport.V2;

namespace Zalsavex.Plugin.Core.Import;

public sealed class ModelsStore
{
    private readonly ConcurrentDictionary<ModelKey, ModelStore> stores = new();
    private int receivedCount;
    private readonly Action? onAdded;
    public int ReceivedCount => Volatile.Read(ref receivedCount);

    public ModelsStore(Action? onAdded = null)
    {
        this.onAdded = onAdded;
    }

    /// <summary>
    /// Under concurrency GetOrAdd may run the factory more than once, but only one ModelStore per
    /// key is kept and returned.
    /// </summary>
    public ModelStore Get(ModelKey key) => 
        stores.GetOrAdd(key, modelKey => new ModelStore(modelKey, CountAdded));

    /// <summary>
    /// Runs after each Add on any store; Interlocked keeps the count exact across threads, and
    /// ReceivedCount reads it with Volatile.
    /// </summary>
    private void CountAdded()
    {
        Interlocked.Increment(ref receivedCount);
        onAdded?.Invoke();
    }
}

public sealed class ModelStore
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, Entity> entities = new();
    private readonly List<Channel<Entity>> watchers = [];
    private readonly Action? onAdded;
    private bool isCompleted;
    private Exception? error;
    public ModelKey Key { get; }

    public ModelStore(ModelKey key, Action? onAdded = null)
    {
        Key = key;
        this.onAdded = onAdded;
    }

    public void Add(Entity entity)
    {
        entity.ThrowIfNull();
        // An entity whose id is already stored replaces the earlier one, and watchers still
        // receive the new entity.
        var entityId = ComponentsParser.ParseGuid(entity.EntityId);

        Channel<Entity>[] watchers;
        lock (gate)
        {
            entities[entityId] = entity;
            // After completion the entity is still stored, but no watcher is notified.
            watchers = isCompleted ? NoWatchers : this.watchers.ToArray();
        }

        foreach (var watcher in watchers)
            watcher.Writer.TryWrite(entity);

        onAdded?.Invoke();
    }

    /// <summary>
    /// Only the first call takes effect; later calls keep the first error. A null error ends
    /// watchers normally, otherwise their readers fault with it.
    /// </summary>
    public void Complete(Exception? error)
    {
        Channel<Entity>[] watchers;
        lock (gate)
        {
            if (isCompleted)
                return;

            isCompleted = true;
            this.error = error;
            watchers = [.. this.watchers];
            this.watchers.Clear();
        }

        foreach (var watcher in watchers)
            watcher.Writer.TryComplete(error);
    }

    public bool TryGet(Guid entityId, out Entity entity)
    {
        lock (gate)
            return entities.TryGetValue(entityId, out entity!);
    }

    /// <summary>
    /// Watchers are not told about removals.
    /// </summary>
    public void Remove(Guid entityId)
    {
        lock (gate)
        {
            entities.Remove(entityId);
        }
    }

    public async IAsyncEnumerable<Entity> Watch([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<Entity>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });

        Entity[] entities;
        // The snapshot and the channel registration share one lock with Add, so each concurrent
        // Add lands either in the snapshot or in the channel, never lost between them.
        lock (gate)
        {
            entities = new Entity[this.entities.Count];
            this.entities.Values.CopyTo(entities, 0);

            if (isCompleted)
                channel.Writer.TryComplete(error);
            else
                watchers.Add(channel);
        }

        try
        {
            foreach (var entity in entities)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return entity;
            }

            // Ends when the channel is completed; if it was completed with an error,
            // WaitToReadAsync throws that error to the consumer.
            while (await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (channel.Reader.TryRead(out var entity))
                {
                    if (entity is null)
                        continue;

                    yield return entity;
                }
            }
        }
        finally
        {
            // Unregisters the channel when the consumer stops or is cancelled; after Complete the
            // list is already cleared, so this removes nothing.
            lock (gate)
            {
                watchers.Remove(channel);
            }
        }
    }

    /// <summary>
    /// Shared empty array so Add on a completed store skips copying the watcher list.
    /// </summary>
    private static readonly Channel<Entity>[] NoWatchers = [];
}
