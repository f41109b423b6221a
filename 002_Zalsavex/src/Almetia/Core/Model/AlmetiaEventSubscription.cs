/*
 * Paired string names for subscribing to and unsubscribing from each of the six event kinds in
 * AlmetiaEvent. Every Subscribe constant has an UnsubscribeFrom partner with the same stem.
 */
namespace Almetia.Core.Model
{
    public static class AlmetiaEventSubscription
    {
        /// <summary>
        /// Within a pair, the stem after "SubscribeTo" or "UnsubscribeFrom" is the same, here
        /// ObjectsOfTypeModified.
        /// </summary>
        public const string SubscribeToObjectsOfTypeModifiedEventName = "SubscribeToObjectsOfTypeModified";
        public const string UnsubscribeFromObjectsOfTypeModifiedEventName = "UnsubscribeFromObjectsOfTypeModified";

        public const string SubscribeToArtifactCreatedEventName = "SubscribeToArtifactCreated";
        public const string UnsubscribeFromArtifactCreatedEventName = "UnsubscribeFromArtifactCreated";

        public const string SubscribeToChangesetUpdatesEventName = "SubscribeToChangesetUpdates";
        public const string UnsubscribeFromChangesetUpdatesEventName = "UnsubscribeFromChangesetUpdates";

        public const string SubscribeToProjectCreationUpdatesEventName = "SubscribeToProjectCreationUpdates";
        public const string UnsubscribeFromProjectCreationUpdatesEventName = "UnsubscribeFromProjectCreationUpdates";

        /// <summary>
        /// The value ends in "Updates" but the identifier does not, so when tracing a subscription
        /// search by the string value, not by the constant name.
        /// </summary>
        public const string SubscribeToProjectResetEventName = "SubscribeToProjectResetUpdates";
        public const string UnsubscribeFromProjectResetEventName = "UnsubscribeFromProjectResetUpdates";

        public const string SubscribeToProjectDeletionUpdatesEventName = "SubscribeToProjectDeletionUpdates";
        public const string UnsubscribeFromProjectDeletionUpdatesEventName = "UnsubscribeFromProjectDeletionUpdates";
    }
}
