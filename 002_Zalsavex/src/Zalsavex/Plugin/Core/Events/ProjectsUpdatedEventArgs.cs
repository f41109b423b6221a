using System;
using System.Collections.Generic;
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Events
{
    public class ProjectsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        ///  Contains the Id of the organization of updated projects.
        /// </summary>
        public Guid OrganizationId { get; }
        
        /// <summary>
        /// Collection of projects that was changed.
        /// </summary> 
        public IEnumerable<Project> Projects { get; }

        /// <summary>
        /// The projects sequence is stored as given, without copying, so a lazy sequence is
        /// evaluated each time it is enumerated.
        /// </summary>
        public ProjectsUpdatedEventArgs(Guid organizationId, IEnumerable<Project> projects)
        {
            this.OrganizationId = organizationId;
            this.Projects = projects;
        }
    }
}
