/*
 * Builds changeset metadata for JSON output from a core changeset. It can also convert the
 * changes, filling in creator and modifier details first. Optional user and timestamp arguments
 * override the changeset's own values. Object types come from the changeset or, failing that, from
 * the converted changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public static class ChangesetMetadataConverter
{
    public static ChangesetMetadata Convert(Core.Model.Changeset changeset, bool includeChanges = true, User user = null, DateTime? timestamp = null, Dictionary<Guid, Core.Model.Changeset> createdByMap = null)
    {
        // Changes are converted first because ObjectTypes may be derived from them. With
        // includeChanges false, both Changes and that fallback are null.
        var convertedChanges = includeChanges ? ConvertChanges(changeset, user, timestamp, createdByMap) : null;

        // ObjectTypes uses the changeset's own list if present, else one entry per converted
        // change (duplicates kept), else an empty sequence.
        return new ChangesetMetadata
        {
            ChangesetId = changeset.ChangesetId,
            ParentChangesetId = changeset.ParentChangesetId,
            ChangeByUser = user?.DisplayName ?? changeset.DisplayChangesetUser,
            Timestamp = timestamp ?? changeset.Timestamp,
            ProjectId = changeset.ProjectId,
            ObjectTypes = changeset.ObjectTypes?.Select(t => (int)t) ?? convertedChanges?.Select(change => (int)change.AlmetiaObject.AlmetiaObjectType) ?? Enumerable.Empty<int>(),
            Properties = changeset.Properties,
            Changes = convertedChanges
        };
    }

    private static List<Model.Change> ConvertChanges(Core.Model.Changeset changeset, User user = null, DateTime? timestamp = null, Dictionary<Guid, Core.Model.Changeset> createdByMap = null)
    {
        // A changeset with no change list yields null rather than an empty list.
        if (changeset.Changes == null)
            return null;
        
        var convertedChanges = new List<Model.Change>();
        foreach (var change in changeset.Changes)
        {
            // This writes creator user and time directly onto the caller's core objects, but only
            // for known objects whose id is in createdByMap.
            if (createdByMap != null && change.AlmetiaObject is IKnownAlmetiaObject knownAlmetiaObject)
            {
                if (createdByMap.TryGetValue(knownAlmetiaObject.ObjectId, out var changesetForObject))
                {
                    change.AlmetiaObject.CreatedByUser = changesetForObject.ChangeUser;
                    change.AlmetiaObject.CreatedTimestamp = changesetForObject.Timestamp;
                }
            }

            // The user overrides only ModifiedByUser. The timestamp reaches each change through
            // ChangeConverter as its modified timestamp.
            if (user != null)
                change.AlmetiaObject.ModifiedByUser = user;
            convertedChanges.Add(ChangeConverter.Convert(change, timestamp));
        }
        return convertedChanges;
    }
}
