using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Managers
{
    /// <summary>
    /// Manages the synchronization of user settings between the plugin and Zalsavex API.
    /// </summary>
    public class UserSettingsSyncManager : IUserSettingsSyncManager, IDisposable
    {
        /// <summary>
        /// Five seconds is the per-attempt timeout for both fetching and sending settings; retries
        /// come from the exponential backoff policy.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        private readonly ITransport transport;
        private readonly ILogger logger;
        private readonly IRetryPolicy retryPolicy;
        private readonly TimeSpan timeout;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private CancellationTokenSource syncCancelSource;
        private CancellationToken syncCancelToken;
        private Task bgWorkerTask;
        private bool isDisposed;

        private readonly object startStopLock = new object();

        /// <summary>
        /// This semaphore allows one settings fetch at a time; WaitForCompletionAsync acquires and
        /// releases it to wait until an in-flight fetch has finished.
        /// </summary>
        internal SemaphoreSlim GetSettingsSemaphore { get; } = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Queued updates are consumed by the background worker; Stop replaces this collection,
        /// dropping anything not yet taken.
        /// </summary>
        private BlockingCollection<IUpdateUserSettings> updateActions = new BlockingCollection<IUpdateUserSettings>();

        public UserSettingsSyncManager(IUserCredentialsProvider userCredentialsProvider, ITransport transport, ILogger logger)
        {
            this.userCredentialsProvider = userCredentialsProvider;
            this.transport = transport;
            this.logger = logger;
            this.retryPolicy = RetryPolicy.DefaultExponentialBackoff;
            this.timeout = Timeout;
        }

        /// <summary>
        /// Disposes the UserSettingsSyncManager instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the UserSettingsSyncManager instance.
        /// </summary>
        /// <param name="disposing">True if disposing, false otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Stop runs before the semaphore is disposed so the worker, which fetches through
                // that semaphore, has been cancelled and waited on first.
                Stop();

                GetSettingsSemaphore.Dispose();
            }

            isDisposed = true;
        }

        /// <summary>
        /// Starts the background worker.
        /// </summary>
        public void Start()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(nameof(UserSettingsSyncManager));
            }

            // Stopping first makes Start a restart: any earlier worker is cancelled and pending
            // updates are discarded before a new token and task are created.
            Stop();

            lock (startStopLock)
            {
                syncCancelSource = new CancellationTokenSource();
                syncCancelToken = syncCancelSource.Token;
                bgWorkerTask = Task.Run(Run);
                logger.LogDebug("User settings sync manager started.");
            }
        }

        /// <summary>
        /// Stops the background worker.
        /// </summary>
        public void Stop()
        {
            // The queue is cleared outside the lock, so updates added during a stop can be lost.
            ClearActions();

            lock (startStopLock)
            {
                if (syncCancelSource != null)
                {
                    syncCancelSource.CancelAndDispose();
                    syncCancelSource = null;

                    try
                    {
                        // The wait is bounded to five seconds; if the worker has not finished by
                        // then it is abandoned and the reference dropped anyway.
                        bgWorkerTask?.Wait(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning(exception, "Error waiting for background worker to complete.");
                    }
                    finally
                    {
                        bgWorkerTask = null;
                    }

                    logger.LogDebug("User settings sync manager stopped.");
                }
            }
        }

        /// <summary>
        /// Waits for the completion of the background worker.
        /// </summary>
        public async Task<bool> WaitForCompletionAsync()
        {
            try
            {
                // This uses the worker's token, so once the worker is stopped the wait is
                // cancelled and false is returned.
                await GetSettingsSemaphore.WaitAsync(syncCancelToken);
                GetSettingsSemaphore.Release();
                
                return true;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to wait for completion.");
            }

            return false;
        }

        /// <summary>
        /// Calls the underlying transport client and retrieves the user settings.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel long-running operations.</param>
        /// <returns>A Task object representing the asynchronous operation.</returns>
        public async Task<UserSettings> FetchUserSettingsAsync(CancellationToken cancellationToken)
        {
            // Not being logged in returns null rather than calling the service.
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                return null;
            }

            UserSettings settingsValue = null;
            try
            {
                await GetSettingsSemaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                // A cancelled or failed wait returns null without releasing, because the semaphore
                // was never acquired.
                return null;
            }

            try
            {
                // Cancellation is checked again after acquiring, since it may have been requested
                // while waiting.
                cancellationToken.ThrowIfCancellationRequested();

                settingsValue = await TaskUtilities.RunWithRetriesAndTimeout<UserSettings>(retryPolicy, timeout, token => transport.GetUserSettings(token), cancellationToken, logger);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                logger.LogTrace("User canceled.");
            }
            catch (Exception ex) when (ex is GetUserSettingsHttpException || ex is ConstraintException)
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

            return settingsValue;
        }

        /// <summary>
        /// Updates the organization ID setting.
        /// </summary>
        /// <param name="organizationId">The new organization ID.</param>
        public void UpdateOrganizationId(Guid? organizationId)
        {
            updateActions.Add(new UpdateOrganizationSetting(organizationId));
        }

        /// <summary>
        /// Stores document and its project entry.
        /// </summary>
        public void UpdateDocumentAndProjectEntry(Guid documentId, long projectId)
        {
            updateActions.Add(new UpdateDocumentProjectSetting(documentId, projectId));
        }

        /// <summary>
        /// Updates the setting that indicates if the user wants to see the help dialog for Edit View / Sheet Sets.
        /// </summary>
        /// <param name="isShowViewsSheetsSetsHelp">The new setting value indicating if the user wants to see the help dialog.</param>
        public void UpdateDoNotShowViewSheetSetsHelp(bool isShowViewsSheetsSetsHelp)
        {
            updateActions.Add(new UpdateDoNotShowViewSheetSetsHelpSetting(isShowViewsSheetsSetsHelp));
        }

        /// <summary>
        /// Fetches the latest organization ID.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel long-running operations.</param>
        /// <returns>The latest organization ID.</returns>
        public async Task<Guid?> FetchLatestOrganizationIdAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Any failure, including the rethrown ones, becomes null here, unlike the project
                // map and help-dialog fetches, which rethrow.
                return (await FetchUserSettingsAsync(cancellationToken))?.Plugin?.LatestOrganizationId;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to fetch latest organization ID.");
                return null;
            }
        }

        /// <summary>
        /// Fetches the latest project map.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel long-running operations.</param>
        /// <returns>The latest project map.</returns>
        public async Task<Dictionary<Guid, long>> FetchLatestProjectMapAsync(CancellationToken cancellationToken)
        {
            try
            {
                return (await FetchUserSettingsAsync(cancellationToken))?.Plugin?.LatestProjectMap;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to fetch latest project map.");
                throw;
            }
        }

        /// <summary>
        /// Fetches the latest setting that indicates if the user does not want to see the help dialog for Edit View / Sheet Sets.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel long-running operations.</param>
        /// <returns>The latest do not show Edit View / Sheet Sets setting.</returns>
        public async Task<bool> FetchDoNotShowViewSheetSetsHelp(CancellationToken cancellationToken)
        {
            try
            {
                // A missing settings object or plugin section reads as false.
                return (await FetchUserSettingsAsync(cancellationToken))?.Plugin?.IsDoNotShowViewSheetSetsHelp ?? false;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to fetch latest do not show Edit View / Sheet Sets help.");
                throw;
            }
        }

        private async Task Run()
        {
            try
            {
                // Any exception is caught here so the background task never ends in a faulted
                // state.
                await SendUserSettingsWorker();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatal error in background worker.");
            }
        }

        /// <summary>
        /// Helper method to send all user settings fetched from user to the API.
        /// </summary>
        private async Task SendUserSettingsWorker()
        {
            try
            {
                // Updates are taken as they are queued until the worker is stopped.
                while (true)
                {
                    var action = updateActions.Take(syncCancelToken);

                    // A user with no stored settings gets null here, so the update is applied onto
                    // empty settings and then sent. A failed fetch throws instead.
                    var remoteSettings = await FetchUserSettingsAsync(syncCancelToken) ?? new UserSettings();

                    // Each update is applied to freshly fetched settings; a send happens only
                    // when the update reports a change.
                    var needUpdate = action.Update(remoteSettings);

                    if (needUpdate)
                    {
                        await TaskUtilities.RunWithRetriesAndTimeout<Task>(retryPolicy, timeout, async token =>
                        {
                            await transport.SendUserSettings(remoteSettings, token);
                            // The token is checked after sending so a timed-out or cancelled
                            // attempt is reported as cancelled to the retry helper.
                            token.ThrowIfCancellationRequested();
                            return Task.CompletedTask;
                        }, syncCancelToken, logger);
                    }
                }
            }
            catch (OperationCanceledException) when (syncCancelToken.IsCancellationRequested)
            {
                logger.LogTrace("User settings sync worker canceled.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception in FetchUserSettingsAsync.");
            }
        }

        private void ClearActions()
        {
            updateActions = new BlockingCollection<IUpdateUserSettings>();
        }
    }
}
