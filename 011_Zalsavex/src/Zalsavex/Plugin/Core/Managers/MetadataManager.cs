/*
 * Fetches a project's configuration for a document and reports it through OnProjectConfigReceived,
 * while keeping a registered SyncStatusInfo updated with Connecting, Connected or Disconnected
 * states. A request first loads the user settings' stream config map, which is used only when no
 * project was supplied. It then checks the user and their PROJECT:EDIT permission, and finally
 * fetches the project; each remote call gets retries and a timeout per attempt. Requests run one
 * at a time under a one-slot semaphore. Each new request cancels the token of the previous one, so
 * a request that is queued or running is dropped when a newer one arrives or Stop is called.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Workflow;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Managers;

public class MetadataManager : IDisposable
{
    private readonly IUserSettingsSyncManager userSettingsManager;
    private readonly ITransport transport;
    private readonly IProjectsService projectsService;
    private readonly ILogger logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    /// <summary>
    /// Number of attempts RunWithRetriesAndTimeout makes for each remote call. With 0, no call is
    /// made and ConstraintException is thrown at once.
    /// </summary>
    private readonly uint maxRetries;
    /// <summary>
    /// Limit for each single attempt, not for the whole retry sequence. With the defaults, one call
    /// can take up to 5 × 30 s before it gives up.
    /// </summary>
    private readonly TimeSpan getMetadataTimeout;
    /// <summary>
    /// One status object per manager, created with a fresh Guid and registered in the constructor.
    /// Its Disconnected state carries a retry callback that re-runs the failed request.
    /// </summary>
    private readonly SyncStatusInfo syncStatusInfo;
    /// <summary>
    /// Replaced on every request and cancelled through StreamUtilities.QueueCancel, which
    /// invalidates the previous request. cancellationToken holds the token that current work and
    /// waits should observe.
    /// </summary>
    private CancellationTokenSource cts;
    private CancellationToken cancellationToken;

    private static readonly TimeSpan GetMetadataTimeout = TimeSpan.FromSeconds(30);
    private const uint DefaultMaxRetries = 5;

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
    )
    {
    }

    /// <summary>
    /// One slot, so at most one RequestMetadataAsync chain runs at a time. WaitForCompletionAsync
    /// acquires and releases it at once to wait until the running chain ends.
    /// </summary>
    internal SemaphoreSlim EventChainSemaphore { get; } = new(1, 1);

    public delegate void OnProjectConfigReceivedDelegate(DomainProject project, Guid documentId);
    /// <summary>
    /// Raised from inside the locked request chain, on whichever thread resumes GetMetadata, and
    /// only when a non-null project config was fetched.
    /// </summary>
    public event OnProjectConfigReceivedDelegate? OnProjectConfigReceived;

    /// <summary>
    /// Takes the retry count and per-attempt timeout explicitly; the public constructor above
    /// passes 5 and 30 seconds. Unlike the other dependencies, userSettingsManager, transport and
    /// logger are not null-checked.
    /// </summary>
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
        this.projectsService = ValidationExtensions.ThrowIfNull(projectsService, nameof(projectsService));
        this.logger = logger;
        this.userCredentialsProvider = ValidationExtensions.ThrowIfNull(userCredentialsProvider, nameof(userCredentialsProvider));
        this.coreOptionsMonitor = ValidationExtensions.ThrowIfNull(coreOptionsMonitor, nameof(coreOptionsMonitor));
        cts = new CancellationTokenSource();
        cancellationToken = cts.Token;
        syncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);

        // Registration happens after syncStatusInfo is built, so the registry receives the same
        // instance that every later status update writes to.
        ValidationExtensions.ThrowIfNull(syncStatusInfoRegistry, nameof(syncStatusInfoRegistry)).Register(syncStatusInfo);
    }

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns false instead of throwing when the wait fails. After Stop, cancellationToken is
    /// already cancelled, so SemaphoreSlim.WaitAsync throws and this returns false even if the
    /// semaphore is free.
    /// </summary>
    public async Task<bool> WaitForCompletionAsync()
    {
        try
        {
            await EventChainSemaphore.WaitAsync(cancellationToken);
            EventChainSemaphore.Release();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to wait for completion.");
        }

        return false;
    }

    public void Request(Guid documentId)
    {
        // When no user is signed in, nothing is cancelled or queued, and a request already in
        // flight keeps running.
        if (!userCredentialsProvider.IsUserLoggedIn)
        {
            return;
        }
        CancelAndCreateNewCancellationToken();
        // The returned task is not awaited: the caller returns at once. RunWithLock catches and
        // logs errors itself, so failures never reach this method's caller.
        RunWithLock(c => RequestMetadataAsync(documentId, project: null, syncStatusInfo, c), cancellationToken);
        logger.LogDebug("Metadata synchronization started.");
    }

    public async Task Request(DomainProject project, Guid? documentId, bool waitForCompletion)
    {
        // A null or empty documentId does nothing. When waitForCompletion is true and the wait
        // fails, for example after Stop, nothing is requested either.
        if (documentId is not null && Guid.Empty != documentId)
        {
            var completed = waitForCompletion
                ? await WaitForCompletionAsync()
                : true;
            if (completed)
            {
                // A project counts as identified when either ProjectId is non-zero or ProjectGuid
                // is a non-empty Guid. For example, ProjectId 0 with a null ProjectGuid falls back
                // to looking up the project from user settings.
                if (project is not null && (project.ProjectId != 0 || (project.ProjectGuid.HasValue && Guid.Empty != project.ProjectGuid.Value)))
                {
                    Request(project, documentId.Value);
                }
                else
                {
                    Request(documentId.Value);
                }
            }
        }
    }

    public void Stop()
    {
        StreamUtilities.QueueCancel(cts);
        // Replacing the field with an already-cancelled token makes WaitForCompletionAsync fail
        // immediately until the next Request creates a fresh source.
        cancellationToken = new CancellationToken(true);
        logger.LogDebug("Metadata synchronization stopped.");
    }

    private void Request(DomainProject project, Guid documentId)
    {
        if (!userCredentialsProvider.IsUserLoggedIn)
        {
            return;
        }
        CancelAndCreateNewCancellationToken();
        RunWithLock(c => RequestMetadataAsync(documentId, project, syncStatusInfo, c), cancellationToken);
        logger.LogDebug("Metadata synchronization started.");
    }

    private async Task RequestMetadataAsync(
        Guid documentId,
        DomainProject? project,
        SyncStatusInfo syncStatusInfo,
        CancellationToken ct
    )
    {
        logger.LogInformation("Requesting project stream config map from user settings.");
        // The map is fetched even when a project was passed in, so the status goes through
        // Connecting and Connected for it. On failure it returns null.
        var projectStreamConfigMap = await GetLatestStreamConfigMap(documentId, syncStatusInfo, ct);
        // The looked-up config wins only when no project was given. If the map fetch failed and
        // project is null, the last branch logs "not found" even though the lookup itself failed.
        if (projectStreamConfigMap is not null
            && projectStreamConfigMap.TryGetValue(documentId, out var config)
            && config is not null
            && project is null)
        {
            var streamProject = config.ToDomainProject();
            logger.LogInformation("Requesting metadata for project {Project} and document {DocumentId}.", streamProject, documentId);
            await GetMetadata(streamProject, documentId, syncStatusInfo, ct);
        }
        else if (project is not null)
        {
            logger.LogInformation("Requesting metadata for project {Project} and document {DocumentId}.", project, documentId);
            await GetMetadata(project, documentId, syncStatusInfo, ct);
        }
        else
        {
            logger.LogInformation("Project ID not found for {DocumentId} in the user settings.", documentId);
        }
    }

    private async Task GetMetadata(
        DomainProject project,
        Guid documentId,
        SyncStatusInfo syncStatusInfo,
        CancellationToken ct
    )
    {
        try
        {
            // Every outcome except ConstraintException and GetMetadataHttpException ends in
            // Connected, including a denied access check or a null project config. Other
            // exceptions bubble up and leave the status at Connecting.
            syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode, forGetMetadata: true);

            if (await CheckAccesses(project))
            {
                // Any exception other than timeouts and the two HTTP exception types is retried
                // here as well. Once all attempts are used up, ConstraintException is thrown, and
                // the catch below turns it into Disconnected.
                var projectConfig = await RunWithRetriesAndTimeout(maxRetries, getMetadataTimeout, c => transport.GetProject(project, c), ct);
                if (projectConfig is not null)
                {
                    syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                    logger.LogInformation("Notify project config is received for {ProjectId} project, {DocumentId} document.", project.ProjectId, documentId);
                    OnProjectConfigReceived?.Invoke(projectConfig, documentId);
                }
                else
                {
                    syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
                }
            }
            else
            {
                syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
            }
        }
        catch (Exception ex) when (ex is GetMetadataHttpException or ConstraintException)
        {
            logger.LogWarning(ex, "Failed to get metadata for {ProjectId} project, {DocumentId} document.", project.ProjectId, documentId);
            // The retry callback calls the private Request overload, so a later retry reuses this
            // same project instead of re-reading user settings.
            syncStatusInfo.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, () => Request(project, documentId));
        }
    }

    private async Task<Dictionary<Guid, Models.UserSettings.ProjectStreamConfig>?> GetLatestStreamConfigMap(Guid documentId, SyncStatusInfo syncStatusInfo, CancellationToken cancellationToken)
    {
        try
        {
            syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode, forGetMetadata: true);
            var config = await userSettingsManager.FetchLatestStreamConfigMapAsync(cancellationToken);
            logger.LogTrace("Latest project stream config map is requested.");
            syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode);
            return config;
        }
        catch (Exception ex) when (ex is GetUserSettingsHttpException or ConstraintException)
        {
            // The retry callback uses the document-only Request, so the config map is fetched
            // again when it runs.
            syncStatusInfo.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, () => Request(documentId));
        }

        return null;
    }

    private async Task RunWithLock(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        try
        {
            await EventChainSemaphore.WaitAsync(cancellationToken);
        }
        catch
        {
            // Cancellation while waiting for the slot means a newer request or Stop superseded
            // this one. The semaphore was never acquired, so it must not be released.
            return;
        }

        try
        {
            // Checks the token again after the slot is acquired, so a request that was superseded
            // while it queued ends here without calling the remote services.
            cancellationToken.ThrowIfCancellationRequested();

            await action(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logger.LogTrace("User canceled.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error.");
        }
        finally
        {
            EventChainSemaphore.Release();
        }
    }

    private async Task<TResult> RunWithRetriesAndTimeout<TResult>(
        uint maxRetries,
        TimeSpan timeout,
        Func<CancellationToken, Task<TResult>> func,
        CancellationToken cancellationToken
    )
    {
        // Each attempt gets its own timeout source linked to the caller's token. A timeout only
        // ends that attempt, while caller cancellation and the HTTP exceptions end the whole loop.
        for (var i = 0; i < maxRetries; i++)
        {
            using var timeoutTokenSource = new CancellationTokenSource(timeout);

            using var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);

            try
            {
                // A null result is returned as it is, not retried. Callers treat null as "not
                // available".
                return await func(combinedTokenSource.Token);
            }
            catch (OperationCanceledException) when (timeoutTokenSource.IsCancellationRequested)
            {
                logger.LogTrace("Time out when executing task.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                logger.LogTrace("Task cancelled.");

                throw;
            }
            catch (Exception ex) when (ex is GetMetadataHttpException or GetUserSettingsHttpException)
            {
                logger.LogError(ex, "Http request error when executing task.");

                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error when executing task.");
            }
        }

        // Reached only when every attempt timed out or failed with an unexpected exception.
        throw new ConstraintException("Too many attempts.");
    }

    private void CancelAndCreateNewCancellationToken()
    {
        // The old source is cancelled before the new token is published, so the chain holding the
        // semaphore sees its token cancelled and gives up the slot.
        StreamUtilities.QueueCancel(cts);
        cts = new CancellationTokenSource();
        cancellationToken = cts.Token;
    }

    private async Task<bool> CheckAccesses(DomainProject project)
    {
        // Uses the manager's current cancellationToken field rather than the token passed down to
        // GetMetadata, so it follows whatever request is newest at the time of the call.
        var user = await RunWithRetriesAndTimeout(maxRetries, getMetadataTimeout, c => transport.GetUser(c), cancellationToken);

        if (user is null)
        {
            logger.LogDebug("Failed to get user.");
            return false;
        }

        var hasEdit = await TryCheckEditAccessAsync(user, project);
        // An explicit false means the user lacks edit rights, so the project list of the project's
        // organization is refreshed before access is denied.
        if (hasEdit == false)
        {
            logger.LogInformation("Signed-in user cannot edit project {Project}.", project);
            await RefreshProjectListAfterLostEditAsync(project);
            return false;
        }

        // Reached only when hasEdit is null, meaning the permission check returned nothing or
        // threw. Access is denied without a refresh.
        if (!hasEdit.GetValueOrDefault())
        {
            logger.LogDebug("Project is not accessible.");
            return false;
        }

        return true;
    }

    private async Task<bool?> TryCheckEditAccessAsync(DomainUser user, DomainProject project)
    {
        try
        {
            var permissions = new List<string> { "PROJECT:EDIT" };
            var checkedPermissions = await RunWithRetriesAndTimeout(
                maxRetries,
                getMetadataTimeout,
                c => transport.GetAuthorizeUserProjectsCheck(user.UserId, project, permissions, c),
                cancellationToken);

            if (checkedPermissions is null)
            {
                return null;
            }

            // Every requested permission must be present in the result and set to true. A missing
            // key counts as denied, so an empty dictionary yields false.
            return permissions.All(name => checkedPermissions.TryGetValue(name, out var has) && has);
        }
        catch
        {
            logger.LogDebug("Unable to check permissions for project.");
            // Any exception, including exhausted retries or cancellation, is reported as null.
            // That makes CheckAccesses deny access without refreshing the project list.
            return null;
        }
    }

    private async Task RefreshProjectListAfterLostEditAsync(DomainProject project)
    {
        // Without a non-empty organization id there is nothing to refresh, so a project with a
        // null or empty OrganizationId is only logged.
        if (project.OrganizationId is not { } organizationId || organizationId == Guid.Empty)
        {
            logger.LogDebug("Cannot refresh the project list. Project {Project} has no organization.", project);
            return;
        }

        try
        {
            // A failed refresh is logged as a warning and does not change the access result, which
            // is already false.
            await projectsService.TryRefreshAsync(organizationId, RefreshTrigger.Notification);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to refresh the project list after an edit check for project {Project}.",
                project);
        }
    }

    /// <summary>
    /// Fetches the project again to learn its organization, then requires ORG:VIEW_PROJECTS there.
    /// Returns false when the project or its organization id is missing, when the check returns
    /// null, or when any call throws.
    /// </summary>
    private async Task<bool> CheckUserOrganizationAccessibility(DomainUser user, DomainProject project)
    {
        try
        {
            var fetchedProject = await RunWithRetriesAndTimeout(maxRetries, getMetadataTimeout, c => transport.GetProject(project, c), cancellationToken);
            if (fetchedProject?.OrganizationId is { } organizationId)
            {
                var permissions = new List<string> { "ORG:VIEW_PROJECTS" };
                var checkedPermissions = await RunWithRetriesAndTimeout(maxRetries, getMetadataTimeout, c => transport.GetAuthorizeUserOrganizationCheck(user.UserId, organizationId, permissions, c), cancellationToken);
                if (checkedPermissions is not null)
                {
                    return permissions.All(name => checkedPermissions.TryGetValue(name, out var has) && has);
                }
            }
        }
        catch
        {
            logger.LogDebug("Unable to check permissions for project's organization.");
        }

        return false;
    }
}
