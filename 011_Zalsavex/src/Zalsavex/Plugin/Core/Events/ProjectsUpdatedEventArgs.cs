/*
 * Event data for an organization's updated projects. The projects sequence is stored by reference
 * as given, and IsCacheReset defaults to false.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Events;

public class ProjectsUpdatedEventArgs : EventArgs
{
    public Guid OrganizationId { get; }
    public IEnumerable<DomainProject> Projects { get; }
    public bool IsCacheReset { get; }

    public ProjectsUpdatedEventArgs(Guid organizationId, IEnumerable<DomainProject> projects, bool isCacheReset = false)
    {
        OrganizationId = organizationId;
        Projects = projects;
        IsCacheReset = isCacheReset;
    }
}
