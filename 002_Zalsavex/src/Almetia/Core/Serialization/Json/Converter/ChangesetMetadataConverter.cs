/*
 * Builds the JSON metadata view of a core changeset, with its converted changes unless they are
 * excluded. Before conversion, each change's object is stamped with its creator, looked up in a
 * map of creating changesets, and with the supplied user as modifier. These writes land on the
 * core objects passed in. Object types come from the changeset when it lists them and otherwise
 * from the converted changes. Missing properties become an empty JSON properties object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.UserManagement.Common.Model;
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public static class ChangesetMetadataConverter
    {
        public static JSON.ChangesetMetadata Convert(
            Core.Changeset changeset,
            bool includeChanges = true,
            User user = null,
            DateTime? timestamp = null,
            Dictionary<Guid, Core.Changeset> createdByMap = null)
        {
            // Changes are converted before objectTypes is built, because objectTypes may be
            // derived from them.
            var changes = includeChanges ? ConvertChanges(changeset, user, timestamp, createdByMap) : null;

            var objectTypes = changeset.ObjectTypes != null
              ? changeset.ObjectTypes.Select(t => (int)t)
              : changes.Select(change => (int)change.AlmetiaObject.AlmetiaObjectType);

            // A null Properties gives an empty object here, while the private Convert overload
            // returns null for null.
            var changesetProps = changeset.Properties == null
                ? new JSON.ChangesetProperties()
                : Convert(changeset.Properties);

            // The supplied user's display name and the supplied timestamp take precedence over the
            // values stored on the changeset.
            return new JSON.ChangesetMetadata
            {
                ChangesetId = changeset.ChangesetId,
                ParentChangesetId = changeset.ParentChangesetId,
                ChangeByUser = user?.DisplayName ?? changeset.DisplayChangesetUser,
                Timestamp = timestamp ?? changeset.Timestamp,
                ProjectId = changeset.ProjectId,
                ObjectTypes = objectTypes,
                Properties = changesetProps,
                Changes = changes
            };
        }

        private static List<JSON.Change> ConvertChanges(Core.Changeset changeset, User user = null, DateTime? timestamp = null, Dictionary<Guid, Core.Changeset> createdByMap = null)
        {
            // Null changes stay null, and an empty list gives an empty list.
            if (changeset.Changes == null) return null;

            var convertedChanges = new List<JSON.Change>();

            foreach (var change in changeset.Changes)
            {
                // Only IKnownAlmetiaObject instances have an ObjectId to look up. For example, an
                // object whose id maps to changeset C gets C's ChangeUser as its CreatedByUser.
                if (change.AlmetiaObject is Core.IKnownAlmetiaObject knownObj
                    && createdByMap != null
                    && createdByMap.TryGetValue(knownObj.ObjectId, out Core.Changeset createdBy))
                {
                    change.AlmetiaObject.CreatedByUser = createdBy.ChangeUser;
                }

                if (user != null)
                {
                    change.AlmetiaObject.ModifiedByUser = user;
                }

                convertedChanges.Add(ChangeConverter.Convert(change, timestamp));
            }

            return convertedChanges;
        }

        // CoreModel -> JsonModel
        private static JSON.ChangesetProperties Convert(Core.ChangesetProperties properties)
        {
            if (properties == null) return null;
            return new JSON.ChangesetProperties
            {
                Name = properties.Name
            };
        }

        public static Core.ChangesetProperties Convert(JSON.ChangesetProperties properties)
        {
            if (properties == null) return null;
            return new Core.ChangesetProperties
            {
                Name = properties.Name
            };
        }
    }
}
