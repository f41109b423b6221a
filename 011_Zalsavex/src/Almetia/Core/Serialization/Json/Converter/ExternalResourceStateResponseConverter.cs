/*
 * Copies a core external resource state into the JSON response model field by field, including its
 * creation and modification audit fields.
 */
using System;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ExternalResourceStateResponseConverter
    {
        /// <summary>
        /// The argument must not be null, since its members are read without a check. Data is
        /// handed over as the same instance.
        /// </summary>
        public static ExternalResourceStateResponse Convert(Core.Model.ExternalResourceState externalResourceState)
        {
            return new ExternalResourceStateResponse()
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
