/*
 * Turns a core external resource state into its response model by copying the identifiers, the
 * JSON data and the created and modified audit fields.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ExternalResourceStateResponseConverter
    {
        /// <summary>
        /// The argument is dereferenced without a check, so it must not be null.
        /// </summary>
        public static ExternalResourceStateResponse Convert(ExternalResourceState externalResourceState)
        {
            return new ExternalResourceStateResponse
            {
                ProjectId = externalResourceState.ProjectId,
                MetadataId = externalResourceState.MetadataId,
                Data = externalResourceState.Data,
                CreatedAt = externalResourceState.CreatedAt,
                CreatedBy = externalResourceState.CreatedBy,
                ModifiedAt = externalResourceState.ModifiedAt,
                ModifiedBy = externalResourceState.ModifiedBy
            };
        }
    }
}
