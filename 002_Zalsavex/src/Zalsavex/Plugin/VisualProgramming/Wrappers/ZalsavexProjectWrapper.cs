/*
 * Exposes a project's id, name, unit system, counts and audit fields as read-only values read live
 * from the wrapped project.
 */
using System;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexProjectWrapper : IZalsavexProjectWrapper
    {
        readonly Project project;
        internal Project Project => project;
        public long Id => project.ProjectId;
        public string Name => project.ProjectName;

        /// <summary>
        /// Falls back to an empty string when the project has no units object or no unit system
        /// set.
        /// </summary>
        public string Units => project.Units?.UnitSystem ?? "";
        /// <summary>
        /// The counts are nullable and passed through as they are, so callers must treat null apart
        /// from zero.
        /// </summary>
        public int? NumBoards => project.NumBoards;
        public int? NumAssets => project.NumAssets;
        public int? NumUsers => project.NumUsers;
        public DateTime? CreatedTimestamp => project.CreatedTimestamp;
        public DateTime? ModifiedTimestamp => project.ModifiedTimestamp;
        public string CreatedBy => project.CreatedBy;
        public string ModifiedBy => project.ModifiedBy;
        public ZalsavexProjectWrapper(Project project)
        {
            this.project = project;
        }
    }
}
