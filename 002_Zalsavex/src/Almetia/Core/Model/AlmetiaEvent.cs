/*
 * String names for six events covering object-type updates, artifact and changeset creation, and
 * project creation, reset and deletion.
 */
namespace Almetia.Core.Model
{
   public static class AlmetiaEvent
    {
        /// <summary>
        /// Each event here has a matching group prefix in AlmetiaEventGroup and a
        /// subscribe/unsubscribe pair in AlmetiaEventSubscription.
        /// </summary>
        public const string ObjectsOfTypeUpdatesEventName = "ObjectsOfTypeUpdates";
        public const string ArtifactCreatedEventName = "ArtifactCreated";
        public const string ChangesetCreatedEventName = "ChangesetCreated";
        public const string ProjectCreatedEventName = "ProjectCreated";
        public const string ProjectResetEventName = "ProjectReset";
        public const string ProjectDeletedEventName = "ProjectDeleted";
    }
}
