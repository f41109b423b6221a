/*
 * Creates one ModelStore per key on first request and counts entities added across all of them,
 * invoking the optional callback after each increment.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Zalsavex.Plugin.Core.Import;

public sealed class ModelsStore
{
	private readonly Action? onAdded;
	private readonly ConcurrentDictionary<ModelKey, ModelStore> stores = new();
	private int receivedCount;

	public ModelsStore(Action? onAdded = null)
	{
		this.onAdded = onAdded;
	}

	public int ReceivedCount => Volatile.Read(ref receivedCount);

	public ModelStore Get(ModelKey key)
	{
		return stores.GetOrAdd(key, modelKey => new ModelStore(modelKey, CountAdded));
	}

	private void CountAdded()
	{
		// Interlocked pairs with the volatile read in ReceivedCount.
		Interlocked.Increment(ref receivedCount);
		onAdded?.Invoke();
	}
}
