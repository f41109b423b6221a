using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using System;

namespace Almetia.Core.Serialization.Json.Converter;

public static partial class AlmetiaObjectConverter
{
    /// <summary>
    /// Returns null for null input; otherwise every call yields an object, assigning a fresh Guid
    /// when the JSON carries no AlmetiaObjectId, so repeated conversions of an id-less object get
    /// different ids.
    /// </summary>
    public static Almetia.Core.Model.IAlmetiaObject Convert(Serialization.Json.Model.IAlmetiaObject jsonObj)
    {
        if (jsonObj == null)
        {
            return null;
        }

        // Use provided AlmetiaObjectId or generate new one
        var almetiaId = jsonObj.AlmetiaObjectId ?? Guid.NewGuid();

        // Convert SourceProperties or synthesize from legacy fields
        Almetia.Core.Model.SourceProperties sourceProperties = null;
        // Explicit SourceProperties take precedence; legacy external-ID fields are read only when
        // it is absent.
        if (jsonObj.SourceProperties != null)
        {
            sourceProperties = SourcePropertiesConverter.Convert(jsonObj.SourceProperties);
        }
        else if (jsonObj.ExternalId != null || jsonObj.ExternalIdType != null)
        {
            // Legacy: synthesize SourceProperties from old external ID fields
            sourceProperties = SourcePropertiesConverter.Convert(new Serialization.Json.Model.SourceProperties
            {
                SourceId = jsonObj.ExternalId,
                SourceSystem = jsonObj.ExternalIdType.GetValueOrDefault(),
                SourceTags = [],
            });
        }

        // sourceProperties stays null when neither SourceProperties nor any legacy external-ID
        // field is present.
        return ConvertJsonObjectToCore(jsonObj, almetiaId, sourceProperties);
    }
}
