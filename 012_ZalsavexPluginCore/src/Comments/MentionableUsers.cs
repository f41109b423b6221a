using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Provides methods for refreshing and maintaining the list of users who can be mentioned in comments.
/// </summary>
public class MentionableUsers : IDisposable
{
    private readonly object lockObject = new object();
    /// <summary>
    /// A fetch newer than one minute for the same organization is served from cache.
    /// </summary>
    private const int CacheTimeoutMinutes = 1;

    private readonly Transport.ITransport transport;
    private readonly ILogger logger;

    private List<DomainUser> users = new List<DomainUser>();
    private DateTime lastFetchTime = DateTime.MinValue;
    private Guid? cachedOrganizationId;
    private DomainProject cachedProject;
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Starts true so that, with no fetch yet, a change of project always forces a refetch.
    /// </summary>
    private bool isOrganizationEmpty = true;
    
    /// <summary>
    /// Gets the list of users that can be mentioned in comments.
    /// </summary>
    public List<DomainUser> Users => users;
    
    /// <summary>
    /// Raised when the list of users is refreshed.
    /// </summary>
    public event EventHandler UserListRefreshed;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="MentionableUsers"/> class.
    /// </summary>
    /// <param name="transport">The accessor used to retrieve users.</param>
    /// <param name="logger">The logger for logging events.</param>
    public MentionableUsers(Transport.ITransport transport, ILogger<MentionableUsers> logger)
    {
        this.transport = transport.ThrowIfNull(nameof(transport));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    /// <summary>
    /// Disposes of the <see cref="MentionableUsers"/> instance and its resources.
    /// </summary>
    public void Dispose()
    {
        lock (lockObject)
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Refreshes the list of users for the specified organization and project.
    /// </summary>
    /// <param name="organizationId">The ID of the organization.</param>
    /// <param name="project">The project associated with the organization.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task RefreshUsersList(Guid? organizationId, DomainProject project)
    {
        // When the organization has its own users, a project change reuses the cache, since
        // project users are fetched only for an empty organization.
        if ((DateTime.UtcNow - lastFetchTime).TotalMinutes < CacheTimeoutMinutes && 
            cachedOrganizationId == organizationId && 
            (Equals(cachedProject, project) || !isOrganizationEmpty))
        {
            // The project changed without a refetch, so listeners are still told to re-read the
            // list.
            if (!Equals(cachedProject, project))
            {
                cachedProject = project;
                UserListRefreshed?.Invoke(this, EventArgs.Empty);
            }

            logger.LogDebug("Returning cached users for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
            return;
        }
        
        lock (lockObject)
        {
            // Cancels any fetch still running, so an older request cannot overwrite newer results.
            cancellationTokenSource?.CancelAndDispose();
            cancellationTokenSource = new CancellationTokenSource();
        }

        // A missing or empty organization clears the cache rather than fetching; the new token
        // source is left unused.
        if (organizationId == null || organizationId == Guid.Empty)
        {
            Reset();
            return;
        }
        
        try
        {
            // Read outside the lock, so a later refresh may already have swapped in a newer
            // source.
            var token = cancellationTokenSource.Token;
            var fetchedUsers = (await transport.GetOrganizationUsers(organizationId.Value, token))?.ToList();
            
            // If no users are found in the organization and a project is specified, fetch users from the project
            var enumerable = fetchedUsers ?? Enumerable.Empty<DomainUser>();
            // A null result from the transport is treated like an empty organization.
            isOrganizationEmpty = !enumerable.Any();
            if (isOrganizationEmpty && project != null)
            {
                logger.LogDebug("Organization users list is empty, fetching project users for organization {OrganizationId} and project {Project}.", organizationId, project.ToString());
                var projectUsers = (await transport.GetProjectUsers(project, token))?.ToList();
                enumerable = projectUsers ?? Enumerable.Empty<DomainUser>();
            }

            lock (lockObject)
            {
                // The list is replaced rather than changed in place, so a caller holding the old
                // Users list is not affected.
                users = enumerable.ToList();
                lastFetchTime = DateTime.UtcNow;
                cachedOrganizationId = organizationId;
                cachedProject = project;
                
                logger.LogDebug("Fetched {Count} users for organization {OrganizationId} and project {Project}.", users.Count, organizationId, project?.ToString() ?? "(none)");
            }
            // Raised outside the lock so handlers can call back into this instance without
            // deadlocking.
            UserListRefreshed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected when a newer refresh starts and leaves the cache as it was.
            logger.LogDebug("User fetch operation was cancelled for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, so the previous users and fetch time stay
            // in place.
            logger.LogError(ex, "Error fetching users for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
        }
    }

    private void Reset()
    {
        lock (lockObject)
        {
            users.Clear();
            // Guid.Empty, not null, so a later call passing null does not match the cached
            // organization.
            cachedOrganizationId = Guid.Empty;
            cachedProject = null;
            isOrganizationEmpty = true;
        }
        UserListRefreshed?.Invoke(this, EventArgs.Empty);
    }
}
