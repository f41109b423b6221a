/*
 * Copies an external id and type onto a JSON object and decides whether its source-properties node
 * is kept. ApplySourceProperties sets both fields, then clears SourceProperties when no id, type,
 * source id, source system or tag was given. Otherwise CreateSourceProperties fills the gaps and
 * passes the result to SourcePropertiesConverter.Convert.
 */
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// delegate converter for all Almetia object types
    /// </summary>
    public static partial class AlmetiaObjectConverter
    {
        private static T ApplySourceProperties<T>(
            T jsonObject,
            string externalId, uint? externalType,
            Core.Model.SourceProperties coreSourceProperties = null) where T : IAlmetiaObject
        {
            // A null object is returned unchanged, before any field is written.
            if (jsonObject == null) return jsonObject;

            jsonObject.ExternalId = externalId;
            jsonObject.ExternalIdType = externalType;
            // apply source properties if any data has passed
            // otherwise just drop source properties node
            if (externalId == null && externalType == null && 
                (coreSourceProperties == null ||
                 coreSourceProperties.SourceId == null &&
                 coreSourceProperties.SourceSystem == null &&
                 !(coreSourceProperties.SourceTags?.Any() ?? false)))
                jsonObject.SourceProperties = null;
            else
                jsonObject.SourceProperties = CreateSourceProperties(externalId, externalType, coreSourceProperties);

            return jsonObject;
        }

        /// <summary>
        /// a hackish way of transforming core source properties to json source properties
        /// </summary>
        private static Model.SourceProperties CreateSourceProperties(
            string externalId, uint? externalType,
            Core.Model.SourceProperties coreSourceProperties = null)
        {
            // Values from the core properties win, and the external values only fill their null
            // slots. A missing type becomes 0, and the byte cast keeps only the low 8 bits, so 3
            // gives (ExternalIdType)3 but 256 gives 0.
            if (coreSourceProperties != null)
                return SourcePropertiesConverter.Convert(
                    new Core.Model.SourceProperties
                    {
                        SourceId = coreSourceProperties.SourceId ?? externalId,
                        SourceSystem =
                            coreSourceProperties.SourceSystem ??
                            (ExternalIdType) (byte) (externalType ?? 0),
                        SourceTags = coreSourceProperties.SourceTags
                    });

            // Without core properties, the external values are used alone, with an empty tag array
            // rather than null.
            if (externalId != null || externalType != null)
                return SourcePropertiesConverter.Convert(new Core.Model.SourceProperties
                {
                    SourceSystem = (ExternalIdType) (byte) (externalType ?? 0),
                    SourceId = externalId,
                    SourceTags = new SourceTagsType[] { }
                });
            // Reached only when all three inputs are null.
            return null;
        }
    }
}
