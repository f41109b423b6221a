/*
 * Fetches a document's metadata through the transport and reports each outcome both to a
 * sync-status view model and through plugin events. A request either comes with a project id or
 * first looks the project id up in the latest project map from the user-settings manager. Before
 * fetching, it checks that the user can edit the project and can view projects in the project's
 * organization. Each new request replaces the shared cancellation token source so that the earlier
 * request stops, and a one-slot semaphore makes fetches run one at a time. Every transport call
 * goes through a helper that adds a timeout and retries.
 */
namespace Zalsavex.Plugin.Core.Managers
{
    using Almetia.Core.Model;
    using Almetia.UserManagement.Common.Model;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Zalsavex.Plugin.Auth;
    using Zalsavex.Plugin.Core.Exceptions;
    using Zalsavex.Plugin.Core.Managers.Accounts;
    using Zalsavex.Plugin.Core.Models.Metadata;
    using Zalsavex.Plugin.Core.Models.UserSettings;
    using Zalsavex.Plugin.Core.Options;
    using Zalsavex.Plugin.Core.Streaming;
    using Zalsavex.Plugin.Core.Transport;
    using Zalsavex.Plugin.Core.UI.Commands;
    using Zalsavex.Plugin.Core.UI.SyncStatus;
    using Zalsavex.Plugin.Core.UI.ViewModels;
    using Zalsavex.Plugin.Core.Hosting;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class MetadataManager : IDisposable
    {
        /// <summary>
        /// Counts total attempts rather than extra retries: with 5, the transport call runs at most
        /// five times before ConstraintException is thrown.
        /// </summary>
        private const uint DefaultMaxRetries = 5;
        /// <summary>
        /// Applies to each attempt separately, so five attempts of 30 seconds can take about 150
        /// seconds in the worst case.
        /// </summary>
        private static readonly TimeSpan GetMetadataTimeout = TimeSpan.FromSeconds(30);

        private readonly IUserSettingsSyncManager userSettingsManager;
        private readonly ITransport transport;
        private readonly ILogger logger;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly uint maxRetries;
        private readonly TimeSpan getMetadataTimeout;
        private readonly SyncStatusInfoViewModel syncStatusInfo;

        /// <summary>
        /// The token source behind the current request; Request swaps in a new one, and Stop
        /// cancels it without replacing it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Read at call time by the request methods and the access checks; Stop sets it to an
        /// already-cancelled token so later waits and checks fail at once until the next Request.
        /// </summary>
        private CancellationToken cancellationToken;

        public MetadataManager(IUserSettingsSyncManager userSettingsManager, ITransport transport, ILogger logger)
            :this(DefaultMaxRetries, GetMetadataTimeout, userSettingsManager, transport, logger)
        {
        }

        /// <summary>
        /// Resolves the credentials provider, options monitor and status registry from PluginHost,
        /// so the host must be initialised before any instance is built. The status view model gets
        /// a fresh Guid and is registered here, so each instance shows its own status entry.
        /// </summary>
        public MetadataManager(uint maxRetries, TimeSpan getMetadataTimeout, IUserSettingsSyncManager userSettingsManager, ITransport transport, ILogger logger)
        {
            this.maxRetries = maxRetries;
            this.getMetadataTimeout = getMetadataTimeout;
            this.userSettingsManager = userSettingsManager;
            this.transport = transport;
            this.logger = logger;
            this.userCredentialsProvider = PluginHost.Instance.GetService<IUserCredentialsProvider>();
            this.coreOptionsMonitor = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>();
            this.cts = new CancellationTokenSource();
            this.cancellationToken = this.cts.Token;
            this.syncStatusInfo = new SyncStatusInfoViewModel(System.Guid.NewGuid());
            PluginHost.Instance.GetService<SyncStatusInfoRegistry>().Register(this.syncStatusInfo);
        }

        /// <summary>
        /// A count of one, with a maximum of one, lets at most one GetMetadata chain hold it at a
        /// time.
        /// </summary>
        internal SemaphoreSlim EventChainSemaphore { get; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Takes and immediately releases the semaphore, so this returns true once any chain that
        /// holds it finishes. If the token is already cancelled, as it is after Stop, WaitAsync
        /// throws; the exception is logged and the method returns false.
        /// </summary>
        public async Task<bool> WaitForCompletionAsync()
        {
            try
            {
                await EventChainSemaphore.WaitAsync(this.cancellationToken);
                EventChainSemaphore.Release();
                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to wait for completion.");
            }
            return false;
        }

        /// <summary>
        /// Returns at once without awaiting the work. A second call cancels the first one's token,
        /// so that request either gives up while waiting for the semaphore or is cancelled mid-run.
        /// </summary>
        public void Request(System.Guid documentId)
        {
            this.CancelAndCreateNewCancellationToken();
            _ = this.RequestMetadataByDocumentAsync(documentId, this.syncStatusInfo);
            this.logger.LogDebug("Metadata synchronization started.");
        }

        public void Request(long projectId, System.Guid documentId)
        {
            this.CancelAndCreateNewCancellationToken();
            _ = this.RequestMetadataAsync(projectId, documentId, this.syncStatusInfo);
            this.logger.LogDebug("Metadata synchronization started.");
        }

        public void Stop()
        {
            // Replacing the field with a cancelled token makes any wait or check that reads it
            // after this point cancel, even if cancelling the source is only queued.
            StreamUtilities.QueueCancel(this.cts, null);
            this.cancellationToken = new CancellationToken(true);
            this.logger.LogDebug("Metadata synchronization stopped.");
        }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private async Task RequestMetadataAsync(long projectId, System.Guid documentId, SyncStatusInfoViewModel syncStatusInfo)
        {
            // If no user is logged in, the request is dropped silently, and the status and events
            // are left untouched.
            if (this.userCredentialsProvider.IsUserLoggedIn)
            {
                this.logger.LogInformation("Requesting metadata for project {ProjectId} and document {DocumentId}.", projectId, documentId);
                await this.RunWithLock((c) => this.GetMetadata(projectId, documentId, syncStatusInfo, c), this.cancellationToken);
            }
        }

        private async Task RequestMetadataByDocumentAsync(System.Guid documentId, SyncStatusInfoViewModel syncStatusInfo)
        {
            if (this.userCredentialsProvider.IsUserLoggedIn)
            {
                this.logger.LogInformation("Requesting project map from user settings.");
                // A null map means the lookup failed and has already been reported as
                // Disconnected, so only the error log below follows.
                var projectMap = await this.GetLatestProjectMap(documentId, syncStatusInfo, this.cancellationToken);
                if (projectMap != null && projectMap.TryGetValue(documentId, out var projectId))
                {
                    this.logger.LogInformation("Requesting metadata for project {ProjectId} and document {DocumentId}.", projectId, documentId);
                    await this.RunWithLock((c) => this.GetMetadata(projectId, documentId, syncStatusInfo, c), this.cancellationToken);
                }
                else
                {
                    this.logger.LogError("Project id not found for {DocumentId} in the user settings.", documentId);
                }
            }
        }

        /// <summary>
        /// Runs under the semaphore through RunWithLock. Each outcome sets the status to Connected
        /// or Disconnected. A Disconnected status carries a command that calls Request again with
        /// the same ids, which also cancels whatever is in flight.
        /// </summary>
        private async Task GetMetadata(long projectId, System.Guid documentId, SyncStatusInfoViewModel syncStatusInfo, CancellationToken cancellationToken)
        {
            try
            {
                syncStatusInfo.Connecting(this.coreOptionsMonitor.CurrentValue.EnvMode, true);
                var hasAccess = await this.CheckAccesses(projectId);
                // A denied or failed access check still counts as a completed exchange: the status
                // becomes Connected and listeners receive a null response instead of an error.
                if (hasAccess is false)
                {
                    syncStatusInfo.Connected(this.coreOptionsMonitor.CurrentValue.EnvMode, null);
                    PluginEvents.NotifyMetadataReceived(projectId, documentId, null);
                    return;
                }
                var response = await this.RunWithRetriesAndTimeout(this.maxRetries, this.getMetadataTimeout, (c) => this.transport.GetMetadata(projectId, documentId, c), cancellationToken);
                syncStatusInfo.Connected(this.coreOptionsMonitor.CurrentValue.EnvMode, null);
                PluginEvents.NotifyMetadataReceived(projectId, documentId, response);
                this.logger.LogTrace("Metadata requested.");
            }
            catch (GetMetadataHttpException ex)
            {
                syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, new RelayCommand(() => this.Request(projectId, documentId), null));
                PluginEvents.NotifyMetadataError(ex);
            }
            catch (ConstraintException ex)
            {
                syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, new RelayCommand(() => this.Request(projectId, documentId), null));
                PluginEvents.NotifyMetadataError(new GetMetadataHttpException(ex.Message, ex));
            }
        }

        private async Task<Dictionary<Guid, long>> GetLatestProjectMap(System.Guid documentId, SyncStatusInfoViewModel syncStatusInfo, CancellationToken cancellationToken)
        {
            try
            {
                syncStatusInfo.Connecting(this.coreOptionsMonitor.CurrentValue.EnvMode, true);
                var response = await this.userSettingsManager.FetchLatestProjectMapAsync(cancellationToken);
                this.logger.LogTrace("Latest project map is requested.");
                syncStatusInfo.Connected(this.coreOptionsMonitor.CurrentValue.EnvMode, null);
                return response;
            }
            catch (GetUserSettingsHttpException ex)
            {
                syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, new RelayCommand(() => this.Request(documentId), null));
                PluginEvents.NotifyMetadataError(ex);
            }
            catch (ConstraintException ex)
            {
                syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, new RelayCommand(() => this.Request(documentId), null));
                PluginEvents.NotifyMetadataError(new GetUserSettingsHttpException(ex.Message, ex));
            }
            // Reached only after one of the two handled failures; other exceptions propagate to
            // the caller.
            return null;
        }

        /// <summary>
        /// If the wait is cancelled, the method returns without running the action. Because it
        /// never entered the second try, the finally block does not release a slot it does not
        /// hold.
        /// </summary>
        private async Task RunWithLock(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            try
            {
                await this.EventChainSemaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }
            try
            {
                // Covers a request that was superseded while it waited for the semaphore, so stale
                // work does not start after the lock is acquired.
                cancellationToken.ThrowIfCancellationRequested();
                await action(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                this.logger.LogTrace("User canceled.");
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Unexpected error.");
            }
            finally
            {
                this.EventChainSemaphore.Release();
            }
        }

        /// <summary>
        /// If maxRetries is 0, the loop never runs and ConstraintException is thrown at once. Each
        /// attempt gets a fresh timeout source linked with the caller's token, and both are
        /// disposed before the next attempt.
        /// </summary>
        private async Task<TResult> RunWithRetriesAndTimeout<TResult>(uint maxRetries, TimeSpan timeout, Func<CancellationToken, Task<TResult>> func, CancellationToken cancellationToken)
        {
            int attempt = 0;
            while (attempt < maxRetries)
            {
                using (var timeoutCts = new CancellationTokenSource(timeout))
                using (var ctsToUse = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken))
                {
                    try
                    {
                        return await func(ctsToUse.Token);
                    }
                    catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                    {
                        this.logger.LogTrace("Time out when executing task.");
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        this.logger.LogTrace("Task cancelled.");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // HTTP errors are rethrown on the first failure and are not retried. Any
                        // other exception, including a cancellation matching neither filter, is
                        // logged and the loop moves on to the next attempt.
                        if (ex is GetMetadataHttpException || ex is GetUserSettingsHttpException)
                        {
                            this.logger.LogError(ex, "Http request error when executing task.");
                            throw;
                        }
                        this.logger.LogError(ex, "Unexpected error when executing task.");
                    }
                }
                attempt++;
            }
            throw new ConstraintException("Too many attempts.");
        }

        private void CancelAndCreateNewCancellationToken()
        {
            StreamUtilities.QueueCancel(this.cts, null);
            this.cts = new CancellationTokenSource();
            this.cancellationToken = this.cts.Token;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure: fetching the user, then the
        /// project permission, then the organization permission. Exceptions from fetching the user
        /// are not caught here and reach GetMetadata.
        /// </summary>
        private async Task<bool> CheckAccesses(long projectId)
        {
            // Uses the token field as it stands now, not the token handed to GetMetadata, so a
            // Request issued later also cancels this check.
            var user = await this.RunWithRetriesAndTimeout(this.maxRetries, this.getMetadataTimeout, (c) => this.transport.GetUser(c), this.cancellationToken);
            if (user is null)
            {
                this.logger.LogDebug("Failed to get user.");
                return false;
            }

            var projectAccessChecking = await this.CheckUserProjectAccessibility(user, projectId);
            if (projectAccessChecking is false)
            {
                this.logger.LogDebug("Project is not accessible.");
                return false;
            }

            var organizationAccessChecking = await this.CheckUserOrganizationAccessibility(user, projectId);
            if (organizationAccessChecking is false)
            {
                this.logger.LogDebug("Organization is not accessible.");
                return false;
            }

            return true;
        }

        private async Task<bool> CheckUserProjectAccessibility(User user, long projectId)
        {
            try
            {
                var permissions = new List<string> { "PROJECT:EDIT" };
                var checkedPermissions = await RunWithRetriesAndTimeout(this.maxRetries, this.getMetadataTimeout, (c) => this.transport.GetAuthorizeUserProjectsCheck(user.UserGuid, projectId, permissions, c), cancellationToken);

                // Every requested permission must be present in the returned map and set to true;
                // a null map, a missing key or a false value all give false.
                return checkedPermissions is not null && permissions.All(name => checkedPermissions.TryGetValue(name, out bool value) && value);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                this.logger.LogDebug("Unable to check permissions for project.");
            }
            return false;
        }
        private async Task<bool> CheckUserOrganizationAccessibility(User user, long projectId)
        {
            try
            {
                async Task<Project> getProject(CancellationToken cancellationToken) => await this.transport.GetProject(projectId, cancellationToken);
                var project = await RunWithRetriesAndTimeout(this.maxRetries, this.getMetadataTimeout, getProject, cancellationToken);
                // A missing project or a project with no OrganizationId falls through to return
                // false, so such projects are treated as inaccessible.
                if (project?.OrganizationId.HasValue == true)
                {
                    var permissions = new List<string> { "ORG:VIEW_PROJECTS" };
                    async Task<IDictionary<string, bool>> getPermissions(CancellationToken cancellationToken) => await this.transport.GetAuthorizeUserOrganizationCheck(user.UserGuid, project.OrganizationId.Value, permissions, cancellationToken);
                    var checkedPermissions = await RunWithRetriesAndTimeout(this.maxRetries, this.getMetadataTimeout, getPermissions, cancellationToken);

                    return checkedPermissions is not null && permissions.All(name => checkedPermissions.TryGetValue(name, out bool value) && value);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                this.logger.LogDebug("Unable to check permissions for project's organization.");
            }
            return false;
        }
    }
}
