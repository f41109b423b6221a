/*
 * Declares three parallel sets of string constants for a project's real-time events: the eventType
 * keys, the names of the matching subscriber groups, and the subscribe and unsubscribe message
 * names. Each of the ten event kinds appears once in each of the first two sets, and has one
 * subscribe and one unsubscribe name in the third. Because every member is a const, its value is
 * compiled into each assembly that uses it. Renaming a value means rebuilding those assemblies so
 * both ends of a connection agree.
 */
namespace Almetia.Core.Model
{
    /// <summary>
    /// All keys but one spell out their constant names in PascalCase. The credits key is lower
    /// snake case, so code that derives a key from an event's name would not produce it.
    /// </summary>
    public static class AlmetiaEvent
    {
        /// <summary>
        /// Key for the PluginProgressUpdates eventType.
        /// </summary>
        public const string PluginProgressUpdatesEventName = @"PluginProgressUpdates";

        /// <summary>
        /// Key for the ObjectsOfTypeUpdates eventType.
        /// </summary>
        public const string ObjectsOfTypeUpdatesEventName = @"ObjectsOfTypeUpdates";

        /// <summary>
        /// Key for the ArtifactCreated eventType.
        /// </summary>
        public const string ArtifactCreatedEventName = @"ArtifactCreated";

        /// <summary>
        /// Key for the ArtifactDeleted eventType.
        /// </summary>
        public const string ArtifactDeletedEventName = @"ArtifactDeleted";

        /// <summary>
        /// Key for the ChangesetCreated eventType.
        /// </summary>
        public const string ChangesetCreatedEventName = @"ChangesetCreated";

        /// <summary>
        /// Key for the ProjectCreated eventType.
        /// </summary>
        public const string ProjectCreatedEventName = @"ProjectCreated";

        /// <summary>
        /// Key for the ProjectReset eventType.
        /// </summary>
        public const string ProjectResetEventName = @"ProjectReset";

        /// <summary>
        /// Key for the ProjectDeleted eventType.
        /// </summary>
        public const string ProjectDeletedEventName = @"ProjectDeleted";

        /// <summary>
        /// Key for the UserPermissionChanged eventType.
        /// </summary>
        public const string UserPermissionChangedEventName = @"UserPermissionChanged";

        /// <summary>
        /// Key for the CreditsAvailableChangedEventName eventType.
        /// </summary>
        public const string CreditsAvailableChangedEventName = @"credits_available_changed";
    }

    /// <summary>
    /// The group values are lower-case phrases with spaces, named as prefixes, one for each event
    /// key in AlmetiaEvent and in the same order.
    /// </summary>
    public static class AlmetiaEventGroup
    {
        public const string PluginProgressUpdatesGroupPrefix = @"plugin progress updates";
        public const string ObjectsOfTypeModifiedGroupPrefix = @"objects of type for project";
        public const string ArtifactCreatedGroupPrefix = @"artifacts created for project";
        public const string ArtifactDeletedGroupPrefix = @"artifacts deleted for project";
        public const string ChangesetUpdatesGroupPrefix = @"changesets for project";
        /// <summary>
        /// The constant says updates but the value names only project creation, which matches
        /// ProjectCreatedEventName.
        /// </summary>
        public const string ProjectUpdatesGroupPrefix = @"project creation";
        public const string ProjectResetGroupPrefix = @"project reset";
        public const string ProjectDeletedGroupPrefix = @"project deletion";
        public const string UserPermissionChangedGroupPrefix = @"user permission changed";
        public const string CreditsAvailableChangedGroupPrefix = @"credits available changed";
    }

    /// <summary>
    /// Message names come in subscribe and unsubscribe pairs per event kind. Plugin progress is the
    /// only kind with an extra send name as well.
    /// </summary>
    public static class AlmetiaEvents
    {
        /// <summary>
        /// This is the only constant here naming an outgoing send rather than a subscription
        /// change.
        /// </summary>
        public const string SendPluginProgressUpdatesEventName = @"SendPluginProgressUpdates";
        public const string SubscribeToPluginProgressUpdatesEventName = @"SubscribeToPluginProgressUpdates";
        public const string UnsubscribeFromPluginProgressUpdatesEventName = @"UnsubscribeFromPluginProgressUpdates";

        public const string SubscribeToObjectsOfTypeModifiedEventName = @"SubscribeToObjectsOfTypeModified";
        public const string UnsubscribeFromObjectsOfTypeModifiedEventName = @"UnsubscribeFromObjectsOfTypeModified";

        public const string SubscribeToArtifactCreatedEventName = @"SubscribeToArtifactCreated";
        public const string SubscribeToArtifactDeletedEventName = @"SubscribeToArtifactDeleted";

        public const string UnsubscribeFromArtifactCreatedEventName = @"UnsubscribeFromArtifactCreated";
        public const string UnsubscribeFromArtifactDeletedEventName = @"UnsubscribeFromArtifactDeleted";

        public const string SubscribeToChangesetUpdatesEventName = @"SubscribeToChangesetUpdates";
        public const string UnsubscribeFromChangesetUpdatesEventName = @"UnsubscribeFromChangesetUpdates";

        public const string SubscribeToProjectCreationUpdatesEventName = @"SubscribeToProjectCreationUpdates";
        public const string UnsubscribeFromProjectCreationUpdatesEventName = @"UnsubscribeFromProjectCreationUpdates";
        /// <summary>
        /// The constant names omit Updates while the values end in Updates, so search for the
        /// literal by its value, not its constant name.
        /// </summary>
        public const string SubscribeToProjectResetEventName = @"SubscribeToProjectResetUpdates";
        public const string UnsubscribeFromProjectResetEventName = @"UnsubscribeFromProjectResetUpdates";
        public const string SubscribeToProjectDeletionUpdatesEventName = @"SubscribeToProjectDeletionUpdates";
        public const string UnsubscribeFromProjectDeletionUpdatesEventName = @"UnsubscribeFromProjectDeletionUpdates";

        public const string SubscribeToUserPermissionChangedEventName = @"SubscribeToUserPermissionChanged";
        public const string UnsubscribeFromUserPermissionChangedEventName = @"UnsubscribeFromUserPermissionChanged";

        public const string SubscribeToCreditsAvailableChangedEventName = @"SubscribeToCreditsAvailableChanged";
        public const string UnsubscribeFromCreditsAvailableChangedEventName = @"UnsubscribeFromCreditsAvailableChanged";
    }
}
