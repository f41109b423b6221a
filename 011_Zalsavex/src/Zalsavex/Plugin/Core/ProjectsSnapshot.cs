using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// The projects of one organization as <see cref="IProjectsService"/> last knew them.
/// </summary>
public sealed class ProjectsSnapshot
{
    public Guid OrganizationId { get; }

    public IReadOnlyList<DomainProject> Projects { get; }

    public ProjectsSyncStatus Status { get; }

    public DateTimeOffset LastFetchTimestamp { get; }

    public ProjectsSnapshot(Guid organizationId, IReadOnlyList<DomainProject> projects, ProjectsSyncStatus status, DateTimeOffset lastFetchTimestamp)
    {
        OrganizationId = organizationId;
        Projects = projects.ThrowIfNull(nameof(projects));
        Status = status;
        LastFetchTimestamp = lastFetchTimestamp;
    }
}
