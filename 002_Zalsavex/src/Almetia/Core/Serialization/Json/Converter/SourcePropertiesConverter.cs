/*
 * Converts source properties between the core model and the JSON model in both directions, passing
 * the source system and each tag through a byte on the way.
 */
using System.Linq;

using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;

using CoreType = Almetia.Core.Model.SourceProperties;
using JsonType = Almetia.Core.Serialization.Json.Model.SourceProperties;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class SourcePropertiesConverter
    {
        /// <summary>
        /// A null SourceSystem is written as 0, and a null tag list is written as an empty
        /// sequence.
        /// </summary>
        public static JsonType Convert(CoreType core)
        {
            return new JsonType
            {
                SourceId = core.SourceId,
                SourceSystem = (byte)core.SourceSystem.GetValueOrDefault(),
                SourceTags = core.SourceTags?.Select(x => (uint)(byte)x) ?? System.Array.Empty<uint>()
            };
        }

        /// <summary>
        /// SourceSystem always comes back non-null, so a core value that was null round-trips to
        /// the enum value 0; each tag value is truncated to a byte, so 300 becomes 44.
        /// </summary>
        public static CoreType Convert(JsonType json)
        {
            return new CoreType
            {
                SourceId = json.SourceId,
                SourceSystem = (ExternalIdType?)(byte)json.SourceSystem,
                SourceTags = json.SourceTags != null ? json.SourceTags.Select(x => (SourceTagsType)(byte)x).ToArray() : System.Array.Empty<SourceTagsType>()
            };
        }
    }
}
