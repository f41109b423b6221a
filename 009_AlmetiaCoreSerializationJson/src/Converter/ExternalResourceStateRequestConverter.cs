/*
 * Builds a core external resource state from a project id, a metadata id and a JSON document; the
 * creation and modification fields stay unset.
 */
using System.Text.Json;
using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ExternalResourceStateRequestConverter
    {
        public static ExternalResourceState Convert(long projectId, string metadataId, JsonDocument data)
        {
            return new ExternalResourceState()
            {
                ProjectId = projectId,
                MetadataId = metadataId,
                Data = data
            };
        }
    }
}
