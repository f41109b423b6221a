namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when a project gets deleted.
    /// </summary>
    public class ProjectDeletedMessage
    {
        /// <summary>
        /// Projects are keyed by a long id, unlike the Guid ids used for boards and assets.
        /// </summary>
        public long ProjectId { get; }

        public ProjectDeletedMessage(long projectId)
        {
            ProjectId = projectId;
        }

        /// <summary>
        /// The deleted project; the panels of the newer generation send the whole project.
        /// </summary>
        public Models.Domain.DomainProject? Project { get; }

        public ProjectDeletedMessage(Models.Domain.DomainProject project)
            : this(project.ProjectId)
        {
            Project = project;
        }
    }
}
