/*
 * Command parameter carrying a project name and a numeric id, plus the full DomainProject when it
 * is built from one.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.UI.Commands
{
    public class ChangeProjectCommandParameter
    {
        public string Name { get; }

        public long Id { get; }

        public DomainProject Project { get; }

        public ChangeProjectCommandParameter(string name, long id)
        {
            Name = name;
            Id = id;
        }

        /// <summary>
        /// A null project gives a null Name and an Id of 0, and Project stays null.
        /// </summary>
        public ChangeProjectCommandParameter(DomainProject project) : this(project?.ProjectName, project?.ProjectId ?? 0)
        {
            Project = project;
        }
    }
}
