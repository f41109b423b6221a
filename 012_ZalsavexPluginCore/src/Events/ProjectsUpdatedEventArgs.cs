/*
 * Carries the projects reported for an organization and a flag marking a cache reset, which
 * defaults to false.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Events
{
    public class ProjectsUpdatedEventArgs : EventArgs
    {
        public Guid OrganizationId { get; }

        public IEnumerable<DomainProject> Projects { get; }

        public bool IsCacheReset { get; }

        public ProjectsUpdatedEventArgs(Guid organizationId, IEnumerable<DomainProject> projects, bool isCacheReset = false)
        {
            OrganizationId = organizationId;
            // The sequence is stored as given, not copied, so a lazy sequence is enumerated again
            // by each reader.
            Projects = projects;
            IsCacheReset = isCacheReset;
        }
    }
}
