/*
 * Wraps a project, reading its id, name, units, optional board, asset and user counts, timestamps
 * and editor names from the project wrapper on each access. Objects with an id keep a reference to
 * one of these as their owning project.
 */
using System;
using System.Text;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexProject
    {
        private readonly IZalsavexProjectWrapper project;

        internal IZalsavexProjectWrapper ZalsavexProjectImpl => project;

        public long Id => project.Id;

        public string Name => project.Name;

        public string Units => project.Units;

        /// <summary>
        /// The counts are nullable and passed on unchanged, so callers must handle null.
        /// </summary>
        public int? NumBoards => project.NumBoards;

        public int? NumAssets => project.NumAssets;

        public int? NumUsers => project.NumUsers;

        public DateTime? CreatedTimestamp => project.CreatedTimestamp;

        public DateTime? ModifiedTimestamp => project.ModifiedTimestamp;

        public string CreatedBy => project.CreatedBy;

        public string ModifiedBy => project.ModifiedBy;

        public ZalsavexProject(IZalsavexProjectWrapper project)
        {
            this.project = project;
        }

        public override string ToString()
        {
            // The label leaves out the id, so two projects with the same name and creator print
            // alike.
            StringBuilder sb = new StringBuilder($"Project: \"{Name}\"");
            if (CreatedBy != null)
            {
                sb.Append(", created by: " + CreatedBy);
            }

            return sb.ToString();
        }
    }
}
