/*
 * Keeps a user's settings in step with a remote store reached through the transport. Reads go
 * through FetchUserSettingsAsync, which holds a one-slot semaphore while it retries the transport
 * call under a 5 second timeout. Writes are queued as update action objects and sent later by a
 * background worker that Start creates and Stop cancels. The worker fetches the remote settings
 * and then, while it holds the same semaphore, applies each queued action in turn and sends each
 * result. A fetch therefore waits until any batch in progress has been sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Managers;

/// <inheritdoc/>
public class UserSettingsSyncManager : IUserSettingsSyncManager, IDisposable
{
    /// <summary>
    /// Passed with the retry policy to every RunWithRetriesAndTimeout call, for both fetches and
    /// sends.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly ITransport transport;
    private readonly ILogger logger;
    private readonly IRetryPolicy retryPolicy;
    private readonly TimeSpan timeout;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    /// <summary>
    /// The default BlockingCollection is backed by a queue, so actions are applied in the order
    /// they were added. It has no capacity limit, so Add never blocks the caller.
    /// </summary>
    private readonly BlockingCollection<IUpdateUserSettings> updateActions = [];
    private readonly object startStopLock = new();

    /// <summary>
    /// Count 1 keeps a fetch and a worker batch from overlapping. WaitForCompletionAsync uses it as
    /// its signal that nothing is running.
    /// </summary>
    internal SemaphoreSlim GetSettingsSemaphore { get; } = new(1, 1);

    private CancellationTokenSource? syncCancelSource;
    /// <summary>
    /// Copied out of the source so the worker and WaitForCompletionAsync can use it after Stop sets
    /// the source to null. Before the first Start it is the default token, which is never
    /// cancelled.
    /// </summary>
    private CancellationToken syncCancelToken;
    private Task? bgWorkerTask;
    private bool isDisposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="UserSettingsSyncManager"/> class.
    /// </summary>
    /// <param name="userCredentialsProvider">The user login creadentials.</param>
    /// <param name="transport">The transport used for sending events.</param>
    /// <param name="logger">The logger used for logging.</param>
    public UserSettingsSyncManager(
        IUserCredentialsProvider userCredentialsProvider,
        ITransport transport,
        ILogger<UserSettingsSyncManager> logger)
    {
        this.userCredentialsProvider = userCredentialsProvider;
        this.transport = transport;
        this.logger = logger;
        retryPolicy = RetryPolicy.DefaultExponentialBackoff;
        timeout = Timeout;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc/>
    public void Start()
    {
        if (isDisposed)
            throw new ObjectDisposedException(nameof(UserSettingsSyncManager));

        // Calling Stop first means a second Start cancels the old worker and empties the queue
        // before a new token and worker are created.
        Stop();

        lock (startStopLock)
        {
            syncCancelSource = new CancellationTokenSource();
            syncCancelToken = syncCancelSource.Token;
            // Run catches every exception, so this task ends without faulting.
            bgWorkerTask = Task.Run(Run);
            logger.LogDebug("User settings sync manager started.");
        }
    }

    /// <inheritdoc/>
    public void Stop()
    {
        // Pending actions are dropped, not flushed, so changes queued but not yet taken by the
        // worker are lost on Stop or restart.
        ClearActions();

        lock (startStopLock)
        {
            // A null source means the manager was never started or was already stopped, so
            // repeated Stop calls do nothing.
            if (syncCancelSource is not null)
            {
                syncCancelSource.CancelAndDispose();
                syncCancelSource = null;

                try
                {
                    // The wait is bounded at 5 seconds. If the worker is still running after that,
                    // its reference is dropped anyway.
                    bgWorkerTask?.Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error waiting for background worker to complete.");
                }

                bgWorkerTask = null;

                logger.LogDebug("User settings sync manager stopped.");
            }
        }
    }

    /// <inheritdoc/>
    public async Task<bool> WaitForCompletionAsync()
    {
        // Taking and releasing the semaphore at once returns true as soon as no fetch or batch
        // holds it. Actions still queued but not yet taken are not waited for. After Stop the
        // stored token is cancelled, so the wait throws and the method returns false.
        try
        {
            await GetSettingsSemaphore.WaitAsync(syncCancelToken);
            GetSettingsSemaphore.Release();

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to wait for completion.");

            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<Models.UserSettings.UserSettings?> FetchUserSettingsAsync(
        CancellationToken cancellationToken)
    {
        // A logged-out user gets null without touching the semaphore or the transport.
        if (!userCredentialsProvider.IsUserLoggedIn)
            return null;

        // Taking the semaphore in its own try means the finally below releases only a slot this
        // call actually holds.
        try
        {
            await GetSettingsSemaphore.WaitAsync(cancellationToken);
        }
        catch
        {
            return null;
        }

        try
        {
            // Waiting for the semaphore can be slow, so cancellation is checked again before any
            // transport call.
            cancellationToken.ThrowIfCancellationRequested();

            // The lambda uses the token that RunWithRetriesAndTimeout hands it, not the outer one.
            return await TaskUtilities.RunWithRetriesAndTimeout(
                retryPolicy,
                timeout,
                cancellationToken => transport.GetUserSettings(cancellationToken),
                cancellationToken,
                logger);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logger.LogTrace("User canceled.");
        }
        catch (Exception ex) when (ex is GetUserSettingsHttpException or ConstraintException)
        {
            logger.LogError(ex, "Exception in FetchUserSettingsAsync.");
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error in FetchUserSettingsAsync.");
        }
        finally
        {
            GetSettingsSemaphore.Release();
        }

        return null;
    }

    /// <inheritdoc/>
    public void UpdateOrganizationId(Guid? organizationId)
    {
        // Each Update method only queues an action object and returns at once. Nothing is sent
        // until a started worker takes the action.
        var updateAction = new UpdateOrganizationSetting(organizationId);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void UpdateLatestStreamConfigMap(HashSet<long> existingProjects)
    {
        var updateAction = new UpdateLatestStreamConfigMapSetting(existingProjects);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void AddOrUpdateStreamConfig(Guid documentId, ProjectStreamConfig streamConfig)
    {
        var updateAction = new AddStreamConfigSetting(documentId, streamConfig);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void RemoveStreamConfig(Guid documentId)
    {
        var updateAction = new RemoveStreamConfigSetting(documentId);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void UpdateDoNotShowViewSheetSetsHelp(bool isShowViewsSheetsSetsHelp)
    {
        var updateAction = new UpdateDoNotShowViewSheetSetsHelpSetting(isShowViewsSheetsSetsHelp);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void UpdateSheetResolution(SheetResolution? sheetResolution)
    {
        var updateAction = new UpdateSheetResolutionSetting(sheetResolution);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public void UpdateShowComments(bool enableComments)
    {
        var updateAction = new UpdateShowCommentsSetting(enableComments);
        updateActions.Add(updateAction);
    }

    /// <inheritdoc/>
    public async Task<Guid?> FetchLatestOrganizationIdAsync(CancellationToken cancellationToken)
    {
        // Unlike the other Fetch helpers, this one logs any exception, including the ones
        // FetchUserSettingsAsync rethrows, and returns null.
        try
        {
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            return userSettings?.Plugin?.LatestOrganizationId;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch latest organization ID.");

            return null;
        }
    }

    /// <inheritdoc/>
    public async Task<Dictionary<Guid, long>> FetchLatestProjectMapAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The result is null when the fetch returns null or the settings have no Plugin
            // section. Exceptions are logged and rethrown.
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            return userSettings?.Plugin?.LatestProjectMap;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch latest project map.");

            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<Dictionary<Guid, ProjectStreamConfig>> FetchLatestStreamConfigMapAsync(CancellationToken cancellationToken)
    {
        try
        {
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            return userSettings?.Plugin?.LatestStreamConfigMap;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch latest project stream configuration map.");

            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> FetchDoNotShowViewSheetSetsHelp(CancellationToken cancellationToken)
    {
        try
        {
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            // Missing settings read as false.
            return userSettings?.Plugin?.IsDoNotShowViewSheetSetsHelp ?? false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch latest do not show Edit View / Sheet Sets help.");

            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<SheetResolution?> FetchSheetResolutionAsync(CancellationToken cancellationToken)
    {
        try
        {
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            return userSettings?.Plugin?.SheetResolution;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch sheet resolution setting.");

            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<bool?> FetchShowComments(CancellationToken cancellationToken)
    {
        try
        {
            var userSettings = await FetchUserSettingsAsync(cancellationToken);

            // A nullable result keeps "not available" distinct from false.
            return userSettings?.Plugin?.ShowComments;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch enable comments setting.");

            throw;
        }
    }

    private void ClearActions()
    {
        // TryTake does not block, so the loop stops as soon as the queue is empty.
        while (updateActions.TryTake(out var _))
        { }
    }

    private async Task Run()
    {
        try
        {
            // Catches anything the worker lets escape, so the task started by Start never faults.
            await SendUserSettingsWorker();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fatal error in background worker.");
        }
    }

    private async Task SendUserSettingsWorker()
    {
        try
        {
            while (true)
            {
                IUpdateUserSettings? updateUserSettingsAction;
                try
                {
                    // Waits for the next queued change, so changes queued after Start are sent
                    // too. A cancelled wait ends the worker.
                    updateUserSettingsAction = updateActions.Take(syncCancelToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The fetch takes the semaphore itself, so it runs before the worker holds it.
                var remoteSettings = await FetchUserSettingsAsync(syncCancelToken);

                try
                {
                    // The fetch has already released the semaphore, so another fetch can run in
                    // the gap before the worker takes it. If cancellation arrives here, the action
                    // already taken is dropped.
                    await GetSettingsSemaphore.WaitAsync(syncCancelToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                Exception? error = null;
                var failedActions = new List<IUpdateUserSettings>();

                // Drains the queue while holding the semaphore. Each action receives the output of
                // the one before it, and every result is sent on its own. For example, with A, B
                // and C queued and remote settings S: A(S) gives S1, which is sent, then B(S1)
                // gives S2, which is sent, and so on.
                do
                {
                    try
                    {
                        // If the action throws, remoteSettings keeps its earlier value. If only
                        // the send fails, the change stays in remoteSettings, and later actions
                        // build on it.
                        remoteSettings = updateUserSettingsAction.UpdateUserSettings(remoteSettings);

                        // In a do-while, continue jumps to the TryTake condition, so the next
                        // action runs and receives null.
                        if (remoteSettings is null)
                            continue;

                        await TaskUtilities.RunWithRetriesAndTimeout(
                            retryPolicy,
                            timeout,
                            async (cancellationToken) =>
                            {
                                await transport.SendUserSettings(remoteSettings, cancellationToken);
                                // A cancellation that lands during the send counts as a failure of
                                // that action.
                                cancellationToken.ThrowIfCancellationRequested();

                                return Task.CompletedTask;
                            },
                            syncCancelToken,
                            logger);
                    }
                    catch (Exception ex)
                    {
                        // Only the last exception is kept. Earlier ones are still recorded through
                        // their actions in failedActions.
                        error = ex;
                        failedActions.Add(updateUserSettingsAction);
                    }
                }
                while (updateActions.TryTake(out updateUserSettingsAction));

                // Failed actions go back on at the tail, after anything queued since the drain
                // ended.
                foreach (var failedAction in failedActions)
                    updateActions.Add(failedAction);

                // Released before any rethrow so that callers waiting on the semaphore are not
                // left blocked.
                GetSettingsSemaphore.Release();

                // The rethrow leaves the loop for the outer catch, which ends the worker. Requeued
                // actions then wait, and the next Start clears them through Stop.
                if (error is not null)
                    throw error;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unhandled error in background worker.");
        }
    }

    /// <summary>
    /// Stop runs before the semaphore is disposed so the worker is not left waiting on a disposed
    /// semaphore. Once isDisposed is set, later calls do nothing and Start throws.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (isDisposed)
            return;

        if (disposing)
        {
            Stop();
            GetSettingsSemaphore.Dispose();
        }

        isDisposed = true;
    }
}
