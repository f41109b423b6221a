/*
 * Keeps one shared sync manager per project for the project's top-level 3D model assets, using the
 * reference-counted registry and polling loop of BaseSyncManager. Callers get the manager through
 * GetOrCreate, which records them as clients, and hand it back with Release. When the last client
 * releases it, the manager is disposed. Fetches go through a ThrottledAssetsFetcher with a
 * 5-second rate-limit delay, and every detected change is published through PluginEvents.
 */
using Almetia.Core.Model.Assets;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Managers;

public class AssetsSyncManager : BaseSyncManager<long, ThreeDModelDynamicAsset>
{
    private static readonly TimeSpan FetchAssetsRateLimitDelay = TimeSpan.FromSeconds(5);

    internal AssetsSyncManager(IRetryDelayProvider refreshIntervalProvider,
        long projectId,
        ThrottledAssetsFetcher assetsFetcher,
        ILogger logger) : base(refreshIntervalProvider, projectId, assetsFetcher, logger)
    {
    }

    private AssetsSyncManager(long projectId,
        ThrottledAssetsFetcher assetsFetcher,
        ILogger logger) : base(projectId, assetsFetcher, logger)
    {
    }

    /// <summary>
    /// If a manager already exists for projectId, the factory is not run, so the transport and
    /// logger given here are ignored and only caller is recorded. The returned manager does not
    /// poll until Start is called.
    /// </summary>
    public static AssetsSyncManager GetOrCreate(long projectId,
        ITransport transport,
        ILogger logger,
        object caller)
    {
        transport.ThrowIfNull();
        logger.ThrowIfNull();
        caller.ThrowIfNull();

        return GetOrCreateManager(projectId, () =>
            new AssetsSyncManager(projectId, new ThrottledAssetsFetcher(FetchAssetsRateLimitDelay, transport, logger), logger), caller);
    }

    public static bool Release(long projectId, object caller)
    {
        return ReleaseManager(projectId, caller);
    }

    public static void RemoveRange(IEnumerable<long> projectIds)
    {
        RemoveManagers(projectIds);
    }

    internal static AssetsSyncManager GetOrCreate(long projectId, ThrottledAssetsFetcher assetsFetcher, ILogger logger)
    {
        assetsFetcher.ThrowIfNull();
        logger.ThrowIfNull();

        // A null caller records no client, so a manager created here has an empty client set, and
        // the first Release for that key disposes it.
        return GetOrCreateManager(projectId, () => new AssetsSyncManager(projectId, assetsFetcher, logger), null);
    }

    public static void DisposeAllManagers()
    {
        BaseSyncManager<long, ThreeDModelDynamicAsset>.DisposeAllManagers();
    }

    protected override bool HasDataChanged(IEnumerable<ThreeDModelDynamicAsset> current, IEnumerable<ThreeDModelDynamicAsset> fetched)
    {
        // Compares the ordered (ObjectId, Name) pairs, so reordering counts as a change while
        // edits to any other asset field do not.
        return !current.Select(a => (a.ObjectId, a.Name)).SequenceEqual(fetched.Select(a => (a.ObjectId, a.Name)));
    }

    protected override void NotifyDataUpdated(long key, IEnumerable<ThreeDModelDynamicAsset> data)
    {
        PluginEvents.NotifyTopLevelAssetsUpdated(key, data);
    }
}
