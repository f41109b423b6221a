/*
 * Group name prefixes for the same six event kinds as AlmetiaEvent, written as lower-case phrases
 * rather than identifiers.
 */
namespace Almetia.Core.Model
{
    public static class AlmetiaEventGroup
    {
        /// <summary>
        /// The first three prefixes end in "for project" and the last three do not.
        /// </summary>
        public const string ObjectsOfTypeModifiedGroupPrefix = "objects of type for project";
        public const string ArtifactCreatedGroupPrefix = "artifacts for project";
        public const string ChangesetUpdatesGroupPrefix = "changesets for project";
        /// <summary>
        /// The value says creation even though the name says Updates; it pairs with ProjectCreated.
        /// </summary>
        public const string ProjectUpdatesGroupPrefix = "project creation";
        public const string ProjectResetGroupPrefix = "project reset";
        public const string ProjectDeletedGroupPrefix = "project deletion";
    }
}
