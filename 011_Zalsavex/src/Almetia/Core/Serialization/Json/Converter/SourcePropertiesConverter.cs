/*
 * Maps source properties between core and JSON. The source system and tags are stored as unsigned
 * numbers in JSON and as byte-sized enums in core.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Linq;

namespace Almetia.Core.Serialization.Json.Converter;

public static class SourcePropertiesConverter
{
    public static Serialization.Json.Model.SourceProperties Convert(Core.Model.SourceProperties core)
    {
        // A null source system is written as 0, and null tags become an empty sequence. The tag
        // projection is lazy.
        var json = new Serialization.Json.Model.SourceProperties()
        {
            SourceId = core.SourceId,
            SourceSystem = (uint)core.SourceSystem.GetValueOrDefault(),
            SourceTags = core.SourceTags == null ? Array.Empty<uint>() :
                core.SourceTags.Select(x => (uint)x)
        };

        return json;
  
    }
    
    public static Core.Model.SourceProperties Convert(Serialization.Json.Model.SourceProperties json)
    {
        // Numbers are narrowed to byte before the enum cast, so only values that fit a byte map
        // cleanly onto the core enums.
        var core = new Core.Model.SourceProperties()
        {
            SourceId = json.SourceId,
            SourceSystem = (ExternalIdType)(byte)json.SourceSystem,
            SourceTags = json.SourceTags != null ? json.SourceTags.Select(x => (SourceTagsType)(byte)x).ToArray() :
                Array.Empty<SourceTagsType>()
        };

        return core;
 
    }
}
