/*
 * Names an object's origin: a string source id, a numeric source system and numeric tags.
 */
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model
{
    public class SourceProperties
    {
        public string SourceId { get; set; }
        public uint SourceSystem { get; set; }
        public IEnumerable<uint> SourceTags { get; set; }
    }
}
