/*
 * Runs a background polling loop per key that fetches a list, keeps the last list in memory and
 * raises a notification when the subclass reports a change. A static registry, guarded by
 * managersCollectionsLock, holds at most one manager per key, along with the set of callers using
 * it. ReleaseManager disposes a manager once that set is empty. Start launches the worker on the
 * thread pool, Stop cancels it and waits briefly, and Dispose stops it for good. Static fields
 * belong to each closed generic type, so all subclasses with the same TKey and TResult share one
 * registry.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.UI.SyncStatus;
using Zalsavex.Plugin.Core.UI.ViewModels;

namespace Zalsavex.Plugin.Core.Managers;

public abstract class BaseSyncManager<TKey, TResult> : IDisposable
{
    private readonly IRetryDelayProvider refreshIntervalProvider;
    private readonly SyncStatusInfoViewModel initialLoadSyncStatusInfo;
    /// <summary>
    /// RunWhile compares the initial-load status's current retry context against this one to detect
    /// that no retry is pending.
    /// </summary>
    private readonly RetryContext emptyRetryContext = new();
    private readonly IThrottledFetcher<TKey, TResult> fetcher;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly TKey key;
    private readonly List<TResult> data = [];
    private readonly object dataLock = new();
    private readonly object startStopLock = new();
    private readonly ILogger logger;

    protected static readonly Dictionary<TKey, BaseSyncManager<TKey, TResult>> managersCollections = [];
    protected static readonly Dictionary<TKey, HashSet<object>> clientsCollection = [];
    private static readonly object managersCollectionsLock = new();

    private CancellationTokenSource? syncCancelSource;
    private CancellationToken syncCancelToken;
    private Task? bgWorkerTask;
    private bool isDisposed;
    /// <summary>
    /// Stays true from Start until a loop pass finds the initial-load retry context empty. While it
    /// is set, every successful fetch notifies and delays come from initialLoadSyncStatusInfo.
    /// </summary>
    private bool initialLoad;

    protected BaseSyncManager(IRetryDelayProvider refreshIntervalProvider,
        TKey key,
        IThrottledFetcher<TKey, TResult> fetcher,
        ILogger logger)
    {
        this.refreshIntervalProvider = refreshIntervalProvider;
        this.key = key;
        this.logger = logger;
        this.fetcher = fetcher;
        // These services are resolved from PluginHost.Instance, so the host must be set up before
        // any manager is constructed.
        userCredentialsProvider = PluginHost.Instance.GetService<IUserCredentialsProvider>();
        coreOptionsMonitor = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>();
        initialLoadSyncStatusInfo = new SyncStatusInfoViewModel(Guid.NewGuid());
        // Each manager registers its own status entry under a new Guid.
        PluginHost.Instance.GetService<SyncStatusInfoRegistry>().Register(initialLoadSyncStatusInfo);
    }

    protected BaseSyncManager(TKey key,
        IThrottledFetcher<TKey, TResult> fetcher,
        ILogger logger) : this(new RandomRetryDelayProvider(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)), key, fetcher, logger)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            Stop();
        }

        isDisposed = true;
    }

    /// <summary>
    /// The cast to T throws InvalidCastException if the key is already held by a manager of a
    /// different subclass in the same registry.
    /// </summary>
    protected static T GetOrCreateManager<T>(TKey key, Func<T> createManager, object? caller) where T : BaseSyncManager<TKey, TResult>
    {
        lock (managersCollectionsLock)
        {
            if (!managersCollections.TryGetValue(key, out var manager))
            {
                manager = createManager();
                managersCollections.Add(key, manager);
                clientsCollection[key] = [];
                manager.logger.LogDebug("Created new {ManagerType} for key {Key}", typeof(T).Name, key);
            }

            if (caller != null)
            {
                clientsCollection[key].Add(caller);
            }

            return (T)manager;
        }
    }

    protected static bool ReleaseManager(TKey key, object caller)
    {
        lock (managersCollectionsLock)
        {
            if (clientsCollection.TryGetValue(key, out var clients))
            {
                clients.Remove(caller);
                clients.RemoveWhere(c => c == null);

                // Returns true only when this call removed and disposed the manager. If the set is
                // already empty, a caller that was never registered still triggers removal.
                if (clients.Count <= 0)
                {
                    clientsCollection.Remove(key);
                    RemoveManagerWithoutLock(key);

                    return true;
                }
            }
            
            return false;
        }
    }

    protected static void RemoveManager(TKey key)
    {
        lock (managersCollectionsLock)
        {
            RemoveManagerWithoutLock(key);
        }
    }

    protected static void RemoveManagers(IEnumerable<TKey> keys)
    {
        lock (managersCollectionsLock)
        {
            foreach (var key in keys)
            {
                RemoveManagerWithoutLock(key);
            }
        }
    }

    protected static void DisposeAllManagers()
    {
        lock (managersCollectionsLock)
        {
            foreach (var manager in managersCollections.Values)
            {
                manager.Dispose();
            }

            managersCollections.Clear();
            clientsCollection.Clear();
        }
    }

    public void Start()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }

        // Stopping first means a restart cancels any previous worker and empties the cached list.
        Stop();

        lock (startStopLock)
        {
            // Set before the worker starts, so the first fetch always notifies even if it matches
            // the cached list.
            initialLoad = true;
            syncCancelSource = new CancellationTokenSource();
            syncCancelToken = syncCancelSource.Token;
            bgWorkerTask = Task.Run(async () => await Run());
            logger.LogDebug("{ManagerType} sync manager started for key {Key}", GetType().Name, key);
        }
    }

    public void Stop()
    {
        ClearDataWithLock();

        lock(startStopLock)
        {
            if (syncCancelSource != null)
            {
                syncCancelSource.CancelAndDispose();
                syncCancelSource = null;

                try
                {
                    // Waits at most 5 seconds. If the worker has not finished by then, the
                    // reference is dropped anyway.
                    bgWorkerTask?.Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error waiting for background worker to complete");
                }

                bgWorkerTask = null;
                logger.LogDebug("{ManagerType} sync manager stopped for key {Key}", GetType().Name, key);
            }
        }
    }

    private async Task Run()
    {
        try
        {
            await RunWhile();
        }
        catch (Exception ex)
        {
            // Any exception that escapes RunWhile ends the worker here. This includes one from
            // FetchAsync, or the cancellation of Task.Delay when Stop runs.
            logger.LogError(ex, "Fatal error in background worker for key {Key}", key);
        }
    }

    private async Task RunWhile()
    {
        while (!syncCancelToken.IsCancellationRequested)
        {
            await TryFetchAndNotify();

            if (syncCancelToken.IsCancellationRequested)
            {
                break;
            }

            // The delay is chosen before initialLoad is cleared, so the pass that ends the initial
            // load still waits the status entry's delay.
            var delay = initialLoad
                ? initialLoadSyncStatusInfo.GetNextDelay()
                : refreshIntervalProvider.GetNextDelay();

            if (initialLoad)
            {
                var initialRetryContext = initialLoadSyncStatusInfo.CurrentRetryContext;
                // The initial load ends once the status entry has no retry context, or one equal
                // to the empty context. Until then, the loop follows the entry's retry delays.
                if (initialRetryContext is null || initialRetryContext == emptyRetryContext)
                {
                    initialLoad = false;
                }
            }

            await Task.Delay(delay, syncCancelToken);
        }
    }

    private async Task TryFetchAndNotify()
    {
        var fetchedData = await fetcher.FetchAsync(key, syncCancelToken);
        // A null result drops the cached list without notifying, so the next non-null fetch is
        // compared against an empty list. For assets, an empty fetch then counts as unchanged.
        if (fetchedData is null)
        {
            ClearDataWithLock();

            return;
        }

        var dataUpdated = false;

        lock (dataLock)
        {
            // Comparison and replacement happen under dataLock so that Stop's clearing cannot
            // interleave with them.
            if (HasDataChanged(data, fetchedData))
            {
                data.Clear();
                data.AddRange(fetchedData);
                dataUpdated = true;
            }
        }

        // After the initial load, notifications go out only on a change.
        if (!dataUpdated && !initialLoad)
        {
            return;
        }

        try
        {
            // Notifies with fetchedData outside the lock. Handler exceptions are logged, so the
            // polling loop keeps running.
            NotifyDataUpdated(key, fetchedData);

            logger.LogDebug("Data updated for key {Key}, count: {Count}", key, fetchedData.Count());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error notifying data updated for key {Key}", key);
        }
    }

    private void ClearDataWithLock()
    {
        lock (dataLock)
        {
            data.Clear();
        }
    }

    protected abstract bool HasDataChanged(IEnumerable<TResult> current, IEnumerable<TResult> fetched);

    protected abstract void NotifyDataUpdated(TKey key, IEnumerable<TResult> data);

    /// <summary>
    /// Callers must hold managersCollectionsLock. Dispose may wait up to 5 seconds for the worker,
    /// and other registry calls block during that wait.
    /// </summary>
    private static void RemoveManagerWithoutLock(TKey key)
    {
        if (managersCollections.TryGetValue(key, out var manager))
        {
            manager.Dispose();
            managersCollections.Remove(key);
            clientsCollection.Remove(key);
        }
    }
}
