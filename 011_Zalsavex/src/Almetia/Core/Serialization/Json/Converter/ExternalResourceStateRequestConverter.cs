/*
 * Wraps a project id, a metadata id and a JSON document into a core external resource state,
 * storing the same JsonDocument instance without parsing its content.
 */
using System;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ExternalResourceStateRequestConverter
    {
        public static ExternalResourceState Convert(long projectId, string metadataId, System.Text.Json.JsonDocument data)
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
