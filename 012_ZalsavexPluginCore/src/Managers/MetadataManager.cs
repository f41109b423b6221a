/*
 * Fetches the project metadata for a document and announces it through OnProjectConfigReceived.
 * Each request cancels the previous token and queues its work behind a single-slot semaphore, so
 * runs happen one at a time. A run finds the document's project in the latest stream config map
 * from user settings unless a project is supplied. It then checks that the signed-in user can edit
 * that project and fetches the project through the transport, with a timeout on each retry
 * attempt. A SyncStatusInfo registered at construction is moved between connecting, connected and
 * disconnected, and on failure it gets a callback that issues the request again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Transport;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Managers
{
    public class MetadataManager : IDisposable
    {
        public delegate void OnProjectConfigReceivedDelegate(DomainProject project, System.Guid documentId);

        /// <summary>
        /// Raised only from GetMetadata, after a successful fetch, with the fetched project rather
        /// than the requested one. Handlers run while the semaphore is still held by that run.
        /// </summary>
        public event OnProjectConfigReceivedDelegate? OnProjectConfigReceived;

        // 5 by default.
        private const uint DefaultMaxRetries = 5;
        /// <summary>
        /// Applies to each attempt separately, so with 5 attempts one call can spend about 150
        /// seconds on timeouts alone.
        /// </summary>
        private static readonly TimeSpan GetMetadataTimeout = TimeSpan.FromSeconds(30);

        private readonly IUserSettingsSyncManager userSettingsManager;
        private readonly ITransport transport;
        private readonly IProjectsService projectsService;
        private readonly ILogger logger;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly uint maxRetries;
        private readonly TimeSpan getMetadataTimeout;
        /// <summary>
        /// This manager's own status entry, created and registered in the constructor.
        /// </summary>
        private readonly SyncStatusInfo syncStatusInfo;
        /// <summary>
        /// Replaced on every request, so each run holds the token of the source that was current
        /// when it was queued.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Read by WaitForCompletionAsync and CheckAccesses. After Stop it is an already-canceled
        /// token until the next request sets a fresh one.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// Holds one slot, so only one queued run executes at a time. WaitForCompletionAsync also
        /// uses it to observe when the running work finishes.
        /// </summary>
        internal SemaphoreSlim EventChainSemaphore { get; } = new SemaphoreSlim(1, 1);

        public MetadataManager(
            IUserSettingsSyncManager userSettingsManager,
            ITransport transport,
            IProjectsService projectsService,
            IUserCredentialsProvider userCredentialsProvider,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            SyncStatusInfoRegistry syncStatusInfoRegistry,
            ILogger<MetadataManager> logger
        ) : this(
            DefaultMaxRetries,
            GetMetadataTimeout,
            userSettingsManager,
            transport,
            projectsService,
            userCredentialsProvider,
            coreOptionsMonitor,
            syncStatusInfoRegistry,
            logger
        ) { }

        public MetadataManager(
            uint maxRetries,
            TimeSpan getMetadataTimeout,
            IUserSettingsSyncManager userSettingsManager,
            ITransport transport,
            IProjectsService projectsService,
            IUserCredentialsProvider userCredentialsProvider,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            SyncStatusInfoRegistry syncStatusInfoRegistry,
            ILogger logger
        )
        {
            this.maxRetries = maxRetries;
            this.getMetadataTimeout = getMetadataTimeout;
            this.userSettingsManager = userSettingsManager;
            this.transport = transport;
            this.projectsService = projectsService.ThrowIfNull(nameof(projectsService));
            this.logger = logger;
            this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            // Gives WaitForCompletionAsync a usable token before the first request.
            this.cts = new();
            this.cancellationToken = this.cts.Token;
            this.syncStatusInfo = new(Guid.NewGuid(), coreOptionsMonitor);

            // Registering here makes the status entry visible before any request has run.
            syncStatusInfoRegistry.ThrowIfNull(nameof(syncStatusInfoRegistry)).Register(this.syncStatusInfo);
        }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Waits until all the currently ran and scheduled requests are finished.
        /// </summary>
        public async Task<bool> WaitForCompletionAsync()
        {
            try
            {
                // Takes the slot and hands it straight back, so this completes once the slot is
                // free without blocking queued runs. After Stop the field token is canceled, so
                // this throws at once.
                await EventChainSemaphore.WaitAsync(cancellationToken);
                EventChainSemaphore.Release();
                return true;
            }
            catch (Exception exc)
            {
                // Failures, including cancellation, are logged and reported as false instead of
                // thrown.
                logger.LogError(exc, "Failed to wait for completion.");
            }
            return false;
        }

        public void Request(Guid documentId)
        {
            // A request made while nobody is logged in is dropped silently.
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                return;
            }
            // Cancels the earlier request so that its queued or running work stops before this one
            // gets the slot.
            CancelAndCreateNewCancellationToken();
            // The task is discarded, and RunWithLock catches exceptions from both the wait and the
            // action. Passing no project makes the run look the project up in user settings.
            _ = RunWithLock(c => RequestMetadataAsync(documentId, project: null, syncStatusInfo, c), cancellationToken);
            logger.LogDebug("Metadata synchronization started.");
        }

        public async Task Request(DomainProject? project, Guid? documentId, bool waitForCompletion = false)
        {
            // A missing or empty document id does nothing, not even waiting.
            if (documentId == null || documentId == Guid.Empty) { return; }
            if (waitForCompletion)
            {
                // If waiting fails, for example after Stop, nothing is requested.
                if (!await WaitForCompletionAsync()) { return; }
            }
            // A project counts as missing only when ProjectId is 0 and ProjectGuid is null or
            // empty. ProjectId 0 with a non-empty ProjectGuid still goes to the project overload.
            if (project != null && !(project.ProjectId == 0 && (project.ProjectGuid == null || project.ProjectGuid == Guid.Empty)))
            {
                Request(project, documentId.Value);
            }
            else
            {
                Request(documentId.Value);
            }
        }

        public void Stop()
        {
            // The token source itself is kept. The next request queues its cancellation again and
            // replaces it.
            StreamUtilities.QueueCancel(cts);
            // A pre-canceled token makes WaitForCompletionAsync and CheckAccesses fail until a new
            // request arrives.
            cancellationToken = new(true);
            logger.LogDebug("Metadata synchronization stopped.");
        }

        private void Request(DomainProject project, Guid documentId)
        {
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                return;
            }
            CancelAndCreateNewCancellationToken();
            // Same as the document-only overload, but the given project takes precedence over
            // anything found in user settings.
            _ = RunWithLock(c => RequestMetadataAsync(documentId, project, syncStatusInfo, c), cancellationToken);
            logger.LogDebug("Metadata synchronization started.");
        }

        private async Task RequestMetadataAsync(Guid documentId, DomainProject project, SyncStatusInfo syncStatusInfo, CancellationToken ct)
        {
            logger.LogInformation("Requesting project stream config map from user settings.");
            // The map is fetched even when a project was supplied, so the status still passes
            // through connecting for this step.
            var projectStreamConfigMap = await GetLatestStreamConfigMap(documentId, syncStatusInfo, ct);
            // The map entry is used only when no project was supplied. A supplied project always
            // wins.
            if (projectStreamConfigMap != null
                && projectStreamConfigMap.TryGetValue(documentId, out ProjectStreamConfig? projectConfig)
                && projectConfig != null
                && project == null)
            {
                var domainProject = projectConfig.ToDomainProject();
                logger.LogInformation("Requesting metadata for project {Project} and document {DocumentId}.", domainProject, documentId);
                await GetMetadata(domainProject, documentId, syncStatusInfo, ct);
            }
            else if (project != null)
            {
                logger.LogInformation("Requesting metadata for project {Project} and document {DocumentId}.", project, documentId);
                await GetMetadata(project, documentId, syncStatusInfo, ct);
            }
            else
            {
                // Reached when no project was supplied and the map is null (the fetch failed) or
                // has no usable entry for the document.
                logger.LogInformation("Project ID not found for {DocumentId} in the user settings.", documentId);
            }
        }

        private async Task GetMetadata(DomainProject project, Guid documentId, SyncStatusInfo syncStatusInfo, CancellationToken ct)
        {
            try
            {
                // Every outcome below moves the status on from connecting: connected when the
                // server answered, disconnected for the caught failures.
                syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode);
                var hasAccess = await CheckAccesses(project);
                if (!hasAccess)
                {
                    // Access was denied or could not be checked. The status still becomes
                    // connected, but no event is raised.
                    syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                    return;
                }
                var fetchedProject = await RunWithRetriesAndTimeout(
                    maxRetries,
                    getMetadataTimeout,
                    c => transport.GetProject(project, c),
                    ct);
                if (fetchedProject == null)
                {
                    // The server answered with no project, so the status is connected and no event
                    // is raised.
                    syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                    return;
                }
                syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                logger.LogInformation("Notify project config is received for {ProjectId} project, {DocumentId} document.", project.ProjectId, documentId);
                OnProjectConfigReceived?.Invoke(fetchedProject, documentId);
            }
            catch (Exception exc) when (exc is GetMetadataHttpException || exc is ConstraintException)
            {
                logger.LogWarning(exc, "Failed to get metadata for {ProjectId} project, {DocumentId} document.", project.ProjectId, documentId);
                // The callback reissues the request with this explicit project, which cancels
                // whatever request is current at that moment.
                syncStatusInfo.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, () => Request(project, documentId));
            }
        }

        private async Task<Dictionary<Guid, ProjectStreamConfig>?> GetLatestStreamConfigMap(Guid documentId, SyncStatusInfo syncStatusInfo, CancellationToken cancellationToken)
        {
            try
            {
                syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode);
                // This fetch is not wrapped in the retry helper, so a single failure marks the
                // status disconnected.
                var projectStreamConfigMap = await userSettingsManager.FetchLatestStreamConfigMapAsync(cancellationToken);
                logger.LogTrace("Latest project stream config map is requested.");
                syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                return projectStreamConfigMap;
            }
            catch (Exception exc) when (exc is GetUserSettingsHttpException || exc is ConstraintException)
            {
                // Only the listed exception types are caught here. The callback uses the
                // document-only overload, so the project lookup happens again.
                syncStatusInfo.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, () => Request(documentId));
            }
            // Null leads RequestMetadataAsync to use the supplied project, or to log that no
            // project was found.
            return null;
        }

        /// <summary>
        /// Some synchronization events can be sent pretty close in time.
        /// To run them one after another, the execution of individual events is added into the <see cref="EventChainSemaphore"/> wait queue.
        /// </summary>
        /// <remarks>
        /// If the cancellation token is canceled while waiting in the queue, the action is not executed.
        /// </remarks>
        private async Task RunWithLock(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            // Wait within a sempahore queue.
            try
            {
                // If the token is canceled while waiting, WaitAsync throws without taking the
                // slot. That is why the release sits in a separate try that is only entered after
                // acquiring.
                await EventChainSemaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            // Once the semaphore is acquired for the current chain/queue, start processing.
            // Continue until the end of the current event chain.
            try
            {
                // A newer request may have canceled this token while the run was waiting for the
                // slot.
                cancellationToken.ThrowIfCancellationRequested();
                await action(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this run's own token counts as a user cancel. Other
                // OperationCanceledExceptions fall through to the general handler.
                logger.LogTrace("User canceled.");
            }
            catch (Exception exc)
            {
                logger.LogError(exc, "Unexpected error.");
            }
            finally
            {
                // Runs only after the slot was acquired, so every acquire is matched by exactly
                // one release.
                EventChainSemaphore.Release();
            }
        }

        private async Task<TResult> RunWithRetriesAndTimeout<TResult>(
            uint maxRetries,
            TimeSpan timeout,
            Func<CancellationToken, Task<TResult>> func,
            CancellationToken cancellationToken)
        {
            // maxRetries is the total number of attempts, not retries after a first try. With 0,
            // the loop is skipped and the exception below is thrown at once.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                // A new timeout source for every attempt, so each attempt gets the full timeout.
                using var timeoutCts = new CancellationTokenSource(timeout);
                // The attempt stops when either its own timeout fires or the caller's token is
                // canceled.
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
                try
                {
                    return await func.Invoke(linkedTokenSource.Token);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    // The timeout filter is checked first. If the caller was also canceled, the
                    // next attempt sees an already-canceled linked token and the rethrow branch
                    // ends the loop.
                    logger.LogTrace("Time out when executing task.");
                    continue;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    logger.LogTrace("Task cancelled.");
                    throw;
                }
                catch (Exception exc)
                {
                    // HTTP failures are not retried. They go straight up to the catch blocks in
                    // GetMetadata and GetLatestStreamConfigMap.
                    if (exc is GetMetadataHttpException || exc is GetUserSettingsHttpException)
                    {
                        logger.LogError(exc, "Http request error when executing task.");
                        throw;
                    }
                    logger.LogError(exc, "Unexpected error when executing task.");
                    // Any other error is retried. For example, with 5 attempts, four failures
                    // followed by a success still return the result.
                    continue;
                }
            }
            // Reached after every attempt timed out or failed with a non-HTTP error.
            throw new ConstraintException("Too many attempts.");
        }

        private void CancelAndCreateNewCancellationToken()
        {
            StreamUtilities.QueueCancel(cts);
            cts = new();
            cancellationToken = cts.Token;
        }

        private async Task<bool> CheckAccesses(DomainProject project)
        {
            // Uses the manager's current token field, not the run's token, so a newer request or
            // Stop also cancels this check.
            var user = await RunWithRetriesAndTimeout(
                maxRetries,
                getMetadataTimeout,
                transport.GetUser,
                cancellationToken);
            if (user == null)
            {
                logger.LogDebug("Failed to get user.");
                return false;
            }

            var canEditProject = await TryCheckEditAccessAsync(user, project);
            // Only an explicit denial triggers the project list refresh. A failed check (null)
            // skips the refresh and still denies.
            if (canEditProject == false)
            {
                logger.LogInformation("Signed-in user cannot edit project {Project}.", project);
                await RefreshProjectListAfterLostEditAsync(project);
                return false;
            }

            // Null means the permission check could not be made, so access is refused without
            // refreshing anything.
            if (canEditProject != true)
            {
                logger.LogDebug("Project is not accessible.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks whether the user can edit the project. Returns
        /// <c>null</c> if the check itself fails (treated as "no change" by the caller).
        /// </summary>
        private async Task<bool?> TryCheckEditAccessAsync(DomainUser user, DomainProject project)
        {
            try
            {
                var permissions = new System.Collections.Generic.List<string> { "PROJECT:EDIT" };
                var checkedPermissions = await RunWithRetriesAndTimeout(
                    maxRetries,
                    getMetadataTimeout,
                    c => transport.GetAuthorizeUserProjectsCheck(user.UserId, project, permissions, c),
                    cancellationToken
                );
                if (checkedPermissions == null)
                {
                    return null;
                }
                // Every requested permission must be present and true. A missing key counts as
                // denied: an empty map gives false, while {"PROJECT:EDIT": true} gives true.
                return permissions.All(name => checkedPermissions.TryGetValue(name, out bool allowed) && allowed);
            }
            catch
            {
                logger.LogDebug("Unable to check permissions for project.");
                return null;
            }
        }

        /// <summary>
        /// Refreshes the project list of the project's organization after the user lost edit access,
        /// so the project list no longer offers the project.
        /// </summary>
        private async Task RefreshProjectListAfterLostEditAsync(DomainProject project)
        {
            // Rejects both a null and an empty organization id.
            if (project.OrganizationId is not Guid ownerOrgId || ownerOrgId == Guid.Empty)
            {
                logger.LogDebug("Cannot refresh the project list. Project {Project} has no organization.", project);
                return;
            }

            try
            {
                await projectsService.TryRefreshAsync(ownerOrgId, RefreshTrigger.Notification);
            }
            catch (Exception exc)
            {
                // The failure is only logged, so CheckAccesses still returns false instead of
                // throwing.
                logger.LogWarning(exc, "Failed to refresh the project list after an edit check for project {Project}.", project);
            }
        }

        /// <summary>
        /// Checks whether the signed-in user has <c>ORG:VIEW_PROJECTS</c> on the project's owning organization.
        /// Returns <c>false</c> if the project has no organization or the check itself fails.
        /// </summary>
        private async Task<bool> CheckUserOrganizationAccessibility(DomainUser user, DomainProject project)
        {
            try
            {
                // Fetches the project again so that the organization id comes from the server
                // rather than from the given project.
                var fetchedProject = await RunWithRetriesAndTimeout(
                    maxRetries,
                    getMetadataTimeout,
                    c => transport.GetProject(project, c),
                    cancellationToken);
                // A null project or one without an organization skips the check and falls through
                // to false.
                if (fetchedProject?.OrganizationId != null)
                {
                    var permissions = new System.Collections.Generic.List<string> { "ORG:VIEW_PROJECTS" };
                    var checkedPermissions = await RunWithRetriesAndTimeout(
                        maxRetries,
                        getMetadataTimeout,
                        c => transport.GetAuthorizeUserOrganizationCheck(user.UserId, fetchedProject.OrganizationId.Value, permissions, c),
                        cancellationToken
                    );
                    // The same rule as the edit check: a null map or any missing or false
                    // permission gives false.
                    return checkedPermissions != null && permissions.All(name => checkedPermissions.TryGetValue(name, out bool allowed) && allowed);
                }
            }
            catch
            {
                // Any failure, including cancellation, ends in false.
                logger.LogDebug("Unable to check permissions for project's organization.");
            }
            return false;
        }
    }
}
