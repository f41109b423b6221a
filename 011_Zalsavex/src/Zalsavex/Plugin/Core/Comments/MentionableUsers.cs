/*
 * Caches the users who can be mentioned. They are fetched for an organization through the
 * transport, or for the given project when the organization returns none. RefreshUsersList reuses
 * the cache for up to one minute for the same organization; if the organization list was non-empty
 * the project may differ. Otherwise it cancels any earlier fetch, fetches again, swaps the cached
 * fields under a lock and raises UserListRefreshed. A null or empty organization id clears the
 * cache instead. Cancellations and errors are logged, not thrown.
 */
using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Comments
{
    public class MentionableUsers(ITransport transport, ILogger<MentionableUsers> logger) : IDisposable
    {
        public List<DomainUser> Users
        {
            get
            {
                // Returns the current list object. A fetch replaces it, but Reset clears it in
                // place.
                return users;
            }
        }

        private readonly ITransport transport = transport.ThrowIfNull(nameof(transport));
        private readonly ILogger<MentionableUsers> logger = logger.ThrowIfNull(nameof(logger));
        private readonly Object lockObject = new Object();
        private List<DomainUser> users = [];
        /// <summary>
        /// MinValue makes the first call's elapsed time huge, so it always fetches.
        /// </summary>
        private DateTime lastFetchTime = DateTime.MinValue;
        private const Int32 CacheTimeoutMinutes = 1;
        private Guid? cachedOrganizationId;
        private DomainProject? cachedProject;
        private Boolean isOrganizationEmpty = true; // Track if organization users list is empty
        private CancellationTokenSource? cancellationTokenSource;

        public event EventHandler? UserListRefreshed;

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

        public async Task RefreshUsersList(Guid? organizationId, DomainProject? project)
        {
            // Check if we can use cached data
            TimeSpan timeSinceLastFetch = DateTime.UtcNow - lastFetchTime;
            // Example: same organization, fetched 30 seconds ago, organization list non-empty,
            // different project. The cache is used because those users do not depend on the
            // project. If the organization list was empty, the users came from the project, so the
            // project must match.
            if (timeSinceLastFetch.TotalMinutes < CacheTimeoutMinutes &&
                cachedOrganizationId == organizationId &&
                (Object.Equals(cachedProject, project) || !isOrganizationEmpty))
            {
                // The cache is still valid but the project changed, so the new project is recorded
                // and listeners are told.
                if (!Object.Equals(cachedProject, project))
                {
                    cachedProject = project;
                    UserListRefreshed?.Invoke(this, EventArgs.Empty);
                }
                logger.LogDebug("Returning cached users for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
                return;
            }

            lock (lockObject)
            {
                // Cancelling the earlier source lets a fetch that honours its token end in the
                // cancellation branch below.
                cancellationTokenSource?.CancelAndDispose();
                cancellationTokenSource = new CancellationTokenSource();
            }

            if (organizationId == null || organizationId == Guid.Empty)
            {
                // Returns without fetching; lastFetchTime is left unchanged.
                Reset();
                return;
            }

            try
            {
                // The token is taken before any await, so this call keeps its own token even if a
                // later call replaces the source.
                CancellationToken token = cancellationTokenSource.Token;
                // Fetch users for the given organification
                IEnumerable<DomainUser>? retrievedUsers = await transport.GetOrganizationUsers(organizationId.Value, token);
                // A null result counts as an empty list; ToList enumerates the result once.
                IEnumerable<DomainUser> fetchedUsers = (retrievedUsers?.ToList()) ?? Enumerable.Empty<DomainUser>();

                // Set before the project fallback, so it records whether the organization itself
                // had no users, which the cache check relies on.
                isOrganizationEmpty = !fetchedUsers.Any();

                // If the organization users list is empty, fallback to project users
                if (isOrganizationEmpty && project != null)
                {
                    logger.LogDebug("Organization users list is empty, fetching project users for organization {OrganizationId} and project {Project}.", organizationId, project.ToString());
                    retrievedUsers = await transport.GetProjectUsers(project, token);
                    fetchedUsers = (retrievedUsers?.ToList()) ?? Enumerable.Empty<DomainUser>();
                }

                // All cache fields change together under the lock, and lastFetchTime is taken
                // after the fetch completes.
                lock (lockObject)
                {
                    // Update cached data
                    users = fetchedUsers.ToList();
                    lastFetchTime = DateTime.UtcNow;
                    cachedOrganizationId = organizationId;
                    cachedProject = project;
                    logger.LogDebug("Fetched {Count} users for organization {OrganizationId} and project {Project}.", users.Count, organizationId, project?.ToString() ?? "(none)");
                }

                // Notify subscribers that the data has been refreshed
                UserListRefreshed?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
                // A cancelled fetch leaves the previous cache in place and raises no event.
                logger.LogDebug("User fetch operation was cancelled for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
            }
            catch (Exception ex)
            {
                // Other failures also leave the cache and lastFetchTime unchanged, so the next
                // call fetches again.
                logger.LogError(ex, "Error fetching users for organization {OrganizationId} and project {Project}.", organizationId, project?.ToString() ?? "(none)");
            }
        }

        private void Reset()
        {
            lock (lockObject)
            {
                users.Clear();
                // Set to Guid.Empty rather than null.
                cachedOrganizationId = Guid.Empty;
                cachedProject = null;
                isOrganizationEmpty = true;
            }
            // Raised outside the lock, as in RefreshUsersList.
            UserListRefreshed?.Invoke(this, EventArgs.Empty);
        }

    }
}
