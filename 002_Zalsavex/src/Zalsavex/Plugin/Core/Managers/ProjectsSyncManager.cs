using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Managers
{
    /// <summary>
    /// Manages the synchronization of projects.
    /// </summary>
    public class ProjectsSyncManager : BaseSyncManager<Guid, Project>
    {
        /// <summary>
        /// Each organization's fetcher is throttled by this delay, so project lists are fetched at
        /// most about once per five seconds through it.
        /// </summary>
        private static readonly TimeSpan FetchProjectsRateLimitDelay = TimeSpan.FromSeconds(5);

        internal ProjectsSyncManager(IRetryDelayProvider refreshIntervalProvider, Guid organizationId, ThrottledOrganizationProjectsFetcher projectsFetcher, ILogger logger) : base(refreshIntervalProvider, organizationId, projectsFetcher, logger)
        {
        }

        private ProjectsSyncManager(Guid organizationId, ThrottledOrganizationProjectsFetcher projectsFetcher, ILogger logger) : base(organizationId, projectsFetcher, logger)
        {
        }

        /// <summary>
        /// Returns a singleton instance of the ProjectsSyncManager class for the specified organization ID, or creates a new one if it doesn't already exist.
        /// </summary>
        /// <param name="organizationId">The unique identifier of the organization.</param>
        /// <param name="transport">The transport to use to fetch data.</param>
        /// <param name="logger">The logger instance to use for logging.</param>
        /// <param name="caller">The object calling this method.</param>
        /// <returns>A singleton instance of the ProjectsSyncManager class for the specified organization ID.</returns>
        public static ProjectsSyncManager GetOrCreate(Guid organizationId, ITransport transport, ILogger logger, object caller)
        {
            // All arguments are checked before the factory lambda runs, so a bad call never leaves
            // a half-built manager registered for the organization.
            organizationId.ThrowIfEmpty(nameof(organizationId));
            transport.ThrowIfNull(nameof(transport));
            logger.ThrowIfNull(nameof(logger));
            caller.ThrowIfNull(nameof(caller));

            // The lambda only runs when no manager exists yet for this organization; an existing
            // instance is returned and the caller is recorded against it, so Release must later be
            // called with the same caller object.
            return GetOrCreateManager(organizationId, () =>
                new ProjectsSyncManager(
                organizationId,
                new ThrottledOrganizationProjectsFetcher(FetchProjectsRateLimitDelay, transport, logger),
                logger),
                caller);
        }

        /// <summary>
        /// Tries to release an instance of the <see cref="ProjectsSyncManager"/> that was returned by the <see cref="GetOrCreate"/> method.
        /// </summary>
        /// <param name="organizationId">The unique identifier of the organization.</param>
        /// <param name="caller">The object calling this method.</param>
        /// <returns>True if the <see cref="ProjectsSyncManager"/> instance was disposed, otherwise false.</returns>
        public static bool Release(Guid organizationId, object caller)
        {
            // The instance is disposed only when this release leaves no callers holding it;
            // otherwise it stays shared and false is returned.
            return ReleaseManager(organizationId, caller);
        }

        /// <summary>
        /// Removes a range of organization IDs and releases them from the <see cref="ProjectsSyncManager"/>.
        /// </summary>
        /// <param name="organizationIds">The collection of organization IDs to remove.</param>
        public static void RemoveRange(IEnumerable<Guid> organizationIds)
        {
            RemoveManagers(organizationIds);
        }

        /// <summary>
        /// Returns a singleton instance of the ProjectsSyncManager class for the specified organization ID, or creates a new one if it doesn't already exist.
        /// </summary>
        /// <remarks>This method is inteded to use in unit testing only.</remarks>
        /// <param name="organizationId">The unique identifier of the organization.</param>
        /// <param name="projectsFetcher">An object for fetching organization projects.</param>
        /// <param name="logger">The logger to use for logging.</param>
        /// <returns>A singleton instance of the ProjectsSyncManager class for the specified organization ID.</returns>
        internal static ProjectsSyncManager GetOrCreate(Guid organizationId, ThrottledOrganizationProjectsFetcher projectsFetcher, ILogger logger)
        {
            organizationId.ThrowIfEmpty(nameof(organizationId));
            projectsFetcher.ThrowIfNull(nameof(projectsFetcher));
            logger.ThrowIfNull(nameof(logger));

            // A null caller is passed here, so an instance made this way has no owning caller to
            // release it through Release.
            return GetOrCreateManager(organizationId, () => new ProjectsSyncManager(organizationId, projectsFetcher, logger), null);
        }

        /// <summary>
        /// DON'T USE IN PERMANENT SOLUTION! Disposes all instances of ProjectsSyncManager.
        /// </summary>
        public static void DisposeAllManagers()
        {
            // This disposes every organization's manager at once, whoever still holds it.
            BaseSyncManager<Guid, Project>.DisposeAllManagers();
        }

        /// <inheritdoc/>
        protected override bool HasDataChanged(IEnumerable<Project> current, IEnumerable<Project> fetched)
        {
            // Only id and name are compared, and in order, so a reordered list or a change to any
            // other project field counts as changed (or unchanged) accordingly: a swap of two
            // projects triggers a notification, while a changed field other than these two does
            // not.
            return !current.Select(p => (p.ProjectId, p.ProjectName))
                .SequenceEqual(fetched.Select(p => (p.ProjectId, p.ProjectName)));
        }

        /// <inheritdoc/>
        protected override void NotifyDataUpdated(Guid key, IEnumerable<Project> data)
        {
            // The key is the organization id, so listeners receive the full fetched list for that
            // one organization.
            PluginEvents.NotifyProjectsUpdated(key, data);
        }
    }
}
