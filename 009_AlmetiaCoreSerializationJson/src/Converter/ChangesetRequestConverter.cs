/*
 * Converts between REST changeset requests and core changesets, and turns properties requests into
 * changeset properties. Going in, an empty parent id becomes null, a missing timestamp becomes the
 * current UTC time, and every change is converted with the same parent object id and external-id
 * map. Going out, only ids and changes are copied, so timestamp and properties are not included.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlmetiaCoreModel = Almetia.Core.Model;
using SerializationRestModel = Almetia.Core.Serialization.Json.REST;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ChangesetRequestConverter
    {
        public static Almetia.Core.Model.Changeset Convert(long projectId, SerializationRestModel.ChangesetRequest changesetRequest, Guid? parentObjectId, DateTime? timestamp = default, Dictionary<AlmetiaCoreModel.ExternalId, Guid> externalIdMap = null)
        {
            return new Almetia.Core.Model.Changeset()
            {
                ProjectId = projectId,
                BoardId = changesetRequest.BoardId,
                ChangesetId = changesetRequest.ChangesetId,
                ParentChangesetId = changesetRequest.ParentChangesetId == Guid.Empty ? null : changesetRequest.ParentChangesetId,
                Changes = changesetRequest.Changes.Select(c => ChangeConverter.Convert(c, parentObjectId, externalIdMap)).ToList(),
                Timestamp = timestamp ?? DateTime.UtcNow,
                Properties = new ChangesetProperties()
                {
                    Name = changesetRequest.Name,
                    Labels = changesetRequest.Labels
                }
            };
        }

        public static ChangesetRequest Convert(Almetia.Core.Model.Changeset changeset)
        {
            return new ChangesetRequest()
            {
                ProjectId = changeset.ProjectId,
                BoardId = changeset.BoardId,
                ChangesetId = changeset.ChangesetId,
                ParentChangesetId = changeset.ParentChangesetId,
                Changes = changeset.Changes.Select(c => ChangeConverter.Convert(c)).ToList()
            };
        }

        public static ChangesetProperties Convert(
            SerializationRestModel.ChangesetPropertiesRequest properties)
        {
            // A null properties request maps to null properties instead of an empty object.
            if (properties is null)
            {
                return null;
            }

            return new ChangesetProperties()
            {
                Name = properties.Name,
                Labels = properties.Labels
            };
        }
    }
}
