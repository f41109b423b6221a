/*
 * Copies a core external resource state, including its created and modified audit fields, into the
 * JSON response. Data is passed along as the same object.
 */
using JSON = Almetia.Core.Serialization.Json.Model;
namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class ExternalResourceStateResponseConverter
    {
        public static JSON.ExternalResourceStateResponse Convert(Core.ExternalResourceState externalResourceState)
        {
            return new JSON.ExternalResourceStateResponse
            {
                ProjectId = externalResourceState.ProjectId,
                MetadataId = externalResourceState.MetadataId,
                Data = externalResourceState.Data,
                CreatedAt = externalResourceState.CreatedAt,
                CreatedBy = externalResourceState.CreatedBy,
                ModifiedAt = externalResourceState.ModifiedAt,
                ModifiedBy = externalResourceState.ModifiedBy,
            };
        }
    }
}
