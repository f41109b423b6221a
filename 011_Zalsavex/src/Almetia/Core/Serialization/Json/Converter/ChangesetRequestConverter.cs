/*
 * Converts between REST changeset requests and core changesets, and wraps request properties into
 * ChangesetProperties. Incoming requests get the project id, a container for their changes and a
 * timestamp from the caller. The reverse direction rebuilds a request from a stored changeset's
 * ids and changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;

namespace Almetia.Core.Serialization.Json.Converter;

public class ChangesetRequestConverter
{
    /// <summary>
    /// A ParentChangesetId of Guid.Empty becomes null, and a missing timestamp defaults to the
    /// current UTC time. Changes are converted eagerly with parentObjectId as their container. Name
    /// and Labels are moved into Properties.
    /// </summary>
    public static Core.Model.Changeset Convert(long projectId, ChangesetRequest changesetRequest, Guid? parentObjectId, DateTime? timestamp = null, Dictionary<ExternalId, Guid> externalIdMap = null)
    {
        return new Core.Model.Changeset
        {
            ProjectId = projectId,
            BoardId = changesetRequest.BoardId,
            ChangesetId = changesetRequest.ChangesetId,
            ParentChangesetId = changesetRequest.ParentChangesetId == Guid.Empty ? null : changesetRequest.ParentChangesetId,
            Changes = changesetRequest.Changes.Select(c => ChangeConverter.Convert(c, parentObjectId, externalIdMap)).ToList(),
            Timestamp = timestamp ?? DateTime.UtcNow,
            Properties = new ChangesetProperties
            {
                Name = changesetRequest.Name,
                Labels = changesetRequest.Labels
            }
        };
    }
    
    /// <summary>
    /// Only ids and changes are copied back. Name, Labels and Timestamp are not set, and each
    /// change is converted without a timestamp.
    /// </summary>
    public static ChangesetRequest Convert(Core.Model.Changeset changeset)
    {
        return new ChangesetRequest
        {
            ProjectId = changeset.ProjectId,
            BoardId = changeset.BoardId,
            ChangesetId = changeset.ChangesetId,
            ParentChangesetId = changeset.ParentChangesetId,
            Changes = changeset.Changes.Select(c => ChangeConverter.Convert(c)).ToList()
        };
    }

    // ReSharper disable once SuggestBaseTypeForParameter
    public static ChangesetProperties Convert(ChangesetPropertiesRequest properties)
    {
        // A null properties request yields null instead of empty properties.
        return properties == null
            ? null
            : new ChangesetProperties
            {
                Name = properties.Name,
                Labels = properties.Labels
            };
    }
}
