/*
 * Builds changeset metadata from a core changeset and can also convert its changes. Before each
 * change is converted, ConvertChanges writes creator details from createdByMap and the modifying
 * user into the core change objects, so the caller's changeset is modified. A supplied user or
 * timestamp overrides the changeset's own values in the result.
 */
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ChangesetMetadataConverter
    {
        public static ChangesetMetadata Convert(
            Almetia.Core.Model.Changeset changeset,
            bool includeChanges = true,
            User user = null,
            DateTime? timestamp = null,
            Dictionary<Guid, Almetia.Core.Model.Changeset> createdByMap = null)
        {
            // Changes are converted first because ObjectTypes falls back on them when the
            // changeset has no stored object types.
            var changes = includeChanges ? ConvertChanges(changeset, user, timestamp, createdByMap) : null;

            return new ChangesetMetadata()
            {
                ChangesetId = changeset.ChangesetId,
                ParentChangesetId = changeset.ParentChangesetId,
                ChangeByUser = user?.DisplayName ?? changeset.DisplayChangesetUser,
                Timestamp = timestamp ?? changeset.Timestamp,
                ProjectId = changeset.ProjectId,
                ObjectTypes = changeset.ObjectTypes?.Select(t => (int)t) 
                    ?? changes?.Select(change => (int)change.AlmetiaObject.AlmetiaObjectType) 
                    ?? Enumerable.Empty<int>(),
                Properties = changeset.Properties,
                Changes = changes
            };
        }

        private static List<Change> ConvertChanges(
            Almetia.Core.Model.Changeset changeset,
            User user = null,
            DateTime? timestamp = null,
            Dictionary<Guid, Almetia.Core.Model.Changeset> createdByMap = null)
        {
            // Null Changes yields null rather than an empty list, which makes ObjectTypes fall
            // through to the empty sequence.
            if (changeset.Changes == null)
            {
                return null;
            }
           
            var changes = new List<Change>();
            foreach (var change in changeset.Changes)
            {
                // Creator fields are set only for objects that implement IKnownAlmetiaObject and
                // whose ObjectId has an entry in createdByMap.
                if (createdByMap != null && change.AlmetiaObject is Almetia.Core.Model.IKnownAlmetiaObject obj
                    && createdByMap.TryGetValue(obj.ObjectId, out var createdByChangeset))
                {
                    // These assignments write into the caller's core change objects, so they
                    // remain after this method returns.
                    change.AlmetiaObject.CreatedByUser = createdByChangeset.ChangeUser;
                    change.AlmetiaObject.CreatedTimestamp = createdByChangeset.Timestamp;
                }

                if (user != null)
                {
                    change.AlmetiaObject.ModifiedByUser = user;
                }

                // The timestamp override is passed as the created timestamp for each converted
                // object.
                changes.Add(ChangeConverter.Convert(change, timestamp));
            }
            return changes;
        }
    }
}
