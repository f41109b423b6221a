/*
 * Copies an external id and id type onto a JSON model object and derives its source properties,
 * optionally merged with core source properties. ApplySourceProperties sets the external fields
 * first, then either clears SourceProperties when no source information exists or delegates to
 * CreateSourceProperties, which builds a core SourceProperties and passes it to
 * SourcePropertiesConverter.Convert.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using IAlmetiaObject = Almetia.Core.Serialization.Json.Model.IAlmetiaObject;
using System;
using System.Linq;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static partial class AlmetiaObjectConverter
    {
        private static T ApplySourceProperties<T>(T jsonObject, string externalId, uint? externalType,
            Core.Model.SourceProperties coreSourceProperties = null) where T : IAlmetiaObject
        {
            if (jsonObject != null)
            {
                jsonObject.ExternalId = externalId;
                jsonObject.ExternalIdType = externalType;

                // SourceProperties is cleared only when both external values are null, SourceId
                // and SourceSystem are null, and SourceTags is null or empty; core properties
                // holding just an empty tag array still give null.
                if (externalId == null && externalType == null &&
                    !(coreSourceProperties?.SourceId != null ||
                      coreSourceProperties?.SourceSystem != null ||
                      coreSourceProperties?.SourceTags != null &&
                      coreSourceProperties.SourceTags.Any()))
                {
                    jsonObject.SourceProperties = null;
                    return jsonObject;
                }

                jsonObject.SourceProperties = CreateSourceProperties(externalId, externalType, coreSourceProperties);
            }

            return jsonObject;
        }

        private static Json.Model.SourceProperties CreateSourceProperties(string externalId, uint? externalType,
            Almetia.Core.Model.SourceProperties coreSourceProperties = null)
        {
            if (coreSourceProperties != null)
            {
                // Core values take precedence: a missing SourceId falls back to externalId, and a
                // missing SourceSystem falls back to externalType cast to ExternalIdType, or 0
                // when that is null too. Tags pass through unchanged, possibly null.
                var coreSourceProps = new Almetia.Core.Model.SourceProperties
                {
                    SourceId = coreSourceProperties.SourceId ?? externalId,
                    SourceSystem = coreSourceProperties.SourceSystem ?? (ExternalIdType?)(externalType ?? 0),
                    SourceTags = coreSourceProperties.SourceTags
                };

                return SourcePropertiesConverter.Convert(coreSourceProps);
            }

            if (externalId != null || externalType != null)
            {
                // Without core properties, tags become an empty array rather than null.
                var coreSourceProps = new Almetia.Core.Model.SourceProperties
                {
                    SourceSystem = (ExternalIdType?)(externalType ?? 0),
                    SourceId = externalId,
                    SourceTags = Array.Empty<SourceTagsType>()
                };

                return SourcePropertiesConverter.Convert(coreSourceProps);
            }

            return null;
        }
    }
}
