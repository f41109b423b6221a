/*
 * Converts changeset requests between the JSON and core models, converting each change through
 * ChangeConverter. The inbound path attaches the project id, an optional parent object id and a
 * timestamp. ToList forces every change to be converted during the call.
 */
using System;
using System.Linq;
using CoreService = Almetia.Core.Services;
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class ChangesetRequestConverter
    {
        /// <summary>
        /// A parent id equal to Guid.Empty is treated as having no parent and stored as null. When
        /// no timestamp is given, the current UTC time is used.
        /// </summary>
        public static Core.Changeset Convert(long projectId, JSON.ChangesetRequest changesetRequest, Guid? parentObjectId, DateTime? timestamp = null, CoreService.IExternalObjectIdMapService idMapService = null)
        {
            return new Core.Changeset
            {
                ProjectId = projectId,
                ChangesetId = changesetRequest.ChangesetId,
                ParentChangesetId = changesetRequest.ParentChangesetId == Guid.Empty ? null : changesetRequest.ParentChangesetId,
                Changes = changesetRequest.Changes.Select(c => ChangeConverter.Convert(c, parentObjectId, idMapService)).ToList(),
                Timestamp = timestamp ?? DateTime.UtcNow   // this also is the changeset author timestamp, which can be set to a specific value
            };
        }

        /// <summary>
        /// No timestamp is passed down, so converted changes carry no created timestamp.
        /// </summary>
        public static JSON.ChangesetRequest Convert(Core.Changeset changeset)
        {
            return new JSON.ChangesetRequest
            {
                ProjectId = changeset.ProjectId,
                ChangesetId = changeset.ChangesetId,
                ParentChangesetId = changeset.ParentChangesetId,
                Changes = changeset.Changes.Select(c => ChangeConverter.Convert(c)).ToList(),
            };
        }
    }
}
