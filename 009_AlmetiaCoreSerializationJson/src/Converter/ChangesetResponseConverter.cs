/*
 * Maps a core changeset to a REST response. Each change is converted with ChangeConverter, and
 * ChangeByUser is filled from DisplayChangesetUser.
 */
using Almetia.Core.Serialization.Json.REST;
using System.Linq;
using AlmetiaCoreModel = Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ChangesetResponseConverter
    {
        public static ChangesetResponse Convert(AlmetiaCoreModel.Changeset coreChangeset)
        {
            return new ChangesetResponse()
            {
                ChangesetId = coreChangeset.ChangesetId,
                ParentChangesetId = coreChangeset.ParentChangesetId,
                Changes = coreChangeset.Changes.Select(c => ChangeConverter.Convert(c)),
                ChangeByUser = coreChangeset.DisplayChangesetUser,
                Timestamp = coreChangeset.Timestamp,
                ProjectId = coreChangeset.ProjectId,
                Properties = coreChangeset.Properties
            };
        }
    }
}
