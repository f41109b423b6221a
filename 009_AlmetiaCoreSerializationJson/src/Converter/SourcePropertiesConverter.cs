/*
 * Maps source properties between the core and JSON models, storing the source system and tags as
 * unsigned integers in JSON and as enums in the core.
 */
using System.Linq;
using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class SourcePropertiesConverter
    {
        /// <summary>
        /// Converts a <see cref="Almetia.Core.Model.SourceProperties"/>.
        /// </summary>
        /// <param name="core">The instance to convert.</param>
        public static Serialization.Json.Model.SourceProperties Convert(SourceProperties core)
        {
            // A missing SourceSystem is written as 0, the enum's default, and null tags become an
            // empty sequence.
            return new Serialization.Json.Model.SourceProperties
            {
                SourceId = core.SourceId,
                SourceSystem = (uint)core.SourceSystem.GetValueOrDefault(),
                SourceTags = core.SourceTags != null
                        ? core.SourceTags.Select(x => (uint)x)
                        : System.Array.Empty<uint>()
            };
        }

        /// <summary>
        /// Converts a <see cref="Almetia.Core.Serialization.Json.Model.SourceProperties"/>.
        /// </summary>
        /// <param name="json">The instance to convert.</param>
        public static SourceProperties Convert(Serialization.Json.Model.SourceProperties json)
        {
            // Each number is first cast to byte, so in an unchecked context only the low byte
            // survives: 257 becomes 1 before the enum cast, and values with no matching member are
            // kept as undefined enum values.
            return new SourceProperties
            {
                SourceId = json.SourceId,
                SourceSystem = (ExternalIdType)(byte)json.SourceSystem,
                SourceTags = json.SourceTags != null
                        ? json.SourceTags.Select(x => (SourceTagsType)(byte)x).ToArray()
                        : System.Array.Empty<SourceTagsType>()
            };
        }
    }
}
