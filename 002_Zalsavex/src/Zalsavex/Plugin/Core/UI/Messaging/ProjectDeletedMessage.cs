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
    }
}
