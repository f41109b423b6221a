/*
 * Holds the latest entity per id for one model and fans new entities out to live watchers. Add
 * stores the entity under the lock, then writes it to a copy of the watcher list outside the lock.
 * Complete finishes the store once and closes each registered channel with the given error. Watch
 * yields the current entities, then later additions, until completion or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Transport.V2;

namespace Zalsavex.Plugin.Core.Import;

public sealed class ModelStore
{
	private readonly Action? onAdded;
	private readonly object gate = new();
	private readonly Dictionary<Guid, Entity> entities = [];
	private readonly List<Channel<Entity>> watchers = [];
	private bool isCompleted;
	private Exception? error;

	public ModelStore(ModelKey key, Action? onAdded = null)
	{
		Key = key;
		this.onAdded = onAdded;
	}

	public ModelKey Key { get; }

	public void Add(Entity entity)
	{
		entity.ThrowIfNull();

		Guid id = ComponentsParser.ParseGuid(entity.EntityId);
		Channel<Entity>[] snapshot;

		lock (gate)
		{
			// A repeated id replaces the earlier entity.
			entities[id] = entity;
			// After completion, additions are still stored but reach no watchers.
			snapshot = isCompleted ? NoWatchers : [.. watchers];
		}

		foreach (Channel<Entity> watcher in snapshot)
		{
			watcher.Writer.TryWrite(entity);
		}

		onAdded?.Invoke();
	}

	public void Complete(Exception? error)
	{
		Channel<Entity>[] snapshot;

		lock (gate)
		{
			// Only the first call records the error; later calls are ignored.
			if (isCompleted)
			{
				return;
			}

			isCompleted = true;
			this.error = error;
			snapshot = [.. watchers];
			watchers.Clear();
		}

		foreach (Channel<Entity> watcher in snapshot)
		{
			watcher.Writer.TryComplete(error);
		}
	}

	public bool TryGet(Guid entityId, out Entity? entity)
	{
		lock (gate)
		{
			return entities.TryGetValue(entityId, out entity);
		}
	}

	public void Remove(Guid entityId)
	{
		lock (gate)
		{
			entities.Remove(entityId);
		}
	}

	public async IAsyncEnumerable<Entity> Watch([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
	{
		Channel<Entity> channel = Channel.CreateUnbounded<Entity>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
		Entity[] snapshot;

		// Add takes the same lock, so each entity is either in this snapshot or written to the
		// channel, never lost between them.
		lock (gate)
		{
			snapshot = new Entity[entities.Count];
			entities.Values.CopyTo(snapshot, 0);

			// A late watcher's channel is closed at once, so it ends after the snapshot, or throws
			// the stored error.
			if (isCompleted)
			{
				channel.Writer.TryComplete(error);
			}
			else
			{
				watchers.Add(channel);
			}
		}

		try
		{
			foreach (Entity entity in snapshot)
			{
				cancellationToken.ThrowIfCancellationRequested();
				yield return entity;
			}

			while (await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
			{
				while (channel.Reader.TryRead(out Entity? entity))
				{
					if (entity is null)
					{
						continue;
					}

					yield return entity;
				}
			}
		}
		finally
		{
			// Unregisters on any exit, including an early break by the consumer.
			lock (gate)
			{
				watchers.Remove(channel);
			}
		}
	}

	private static readonly Channel<Entity>[] NoWatchers = [];
}
