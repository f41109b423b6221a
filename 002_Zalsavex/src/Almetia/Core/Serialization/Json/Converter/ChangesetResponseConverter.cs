/*
 * Converts changeset responses between the core and JSON models. Outbound, the user is taken from
 * DisplayChangesetUser. Inbound, the ChangeByUser string is copied as sent.
 */
using System.Linq;
using CoreService = Almetia.Core.Services;
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class ChangesetResponseConverter
    {
        /// <summary>
        /// Changes are left as a deferred Select, so each change is converted only when the
        /// response is enumerated.
        /// </summary>
        public static JSON.ChangesetResponse Convert(Core.Changeset coreChangeset)
        {
            return new JSON.ChangesetResponse
            {
                ChangesetId = coreChangeset.ChangesetId,
                ParentChangesetId = coreChangeset.ParentChangesetId,
                Changes = coreChangeset.Changes.Select(c => ChangeConverter.Convert(c)),
                ChangeByUser = coreChangeset.DisplayChangesetUser,
                Timestamp = coreChangeset.Timestamp,
                ProjectId = coreChangeset.ProjectId,
            };
        }

        /// <summary>
        /// Passing null as the parent id keeps each object's own ParentObjectId. ToList converts
        /// the changes eagerly.
        /// </summary>
        public static Core.Changeset Convert(JSON.ChangesetResponse changesetResponse)
        {
            var changeset = new Core.Changeset
            {
                ChangesetId = changesetResponse.ChangesetId,
                ParentChangesetId = changesetResponse.ParentChangesetId,
                Changes = changesetResponse.Changes.Select(x => ChangeConverter.Convert(x, null)).ToList(),
                ChangeByUser = changesetResponse.ChangeByUser,
                Timestamp = changesetResponse.Timestamp,
                ProjectId = changesetResponse.ProjectId,
            };

            return changeset;
        }
    }
}
