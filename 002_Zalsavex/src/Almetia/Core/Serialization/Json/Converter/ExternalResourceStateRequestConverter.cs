/*
 * Wraps a project id, metadata id and JSON document in a core external resource state, leaving the
 * audit fields at their defaults.
 */
using System.Text.Json;
namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class ExternalResourceStateRequestConverter
    {
        public static Core.ExternalResourceState Convert(long projectId, string metadataId, JsonDocument data)
        {
            return new Core.ExternalResourceState
            {
                ProjectId = projectId,
                MetadataId = metadataId,
                Data = data,
            };
        }
    }
}
