/*
 * Converts one change between the core and JSON models. It casts ChangeType to or from a byte and
 * hands the changed object to AlmetiaObjectConverter.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public static class ChangeConverter
{
    /// <summary>
    /// The optional created timestamp is passed on as the object's modified timestamp.
    /// </summary>
    public static Model.Change Convert(Core.Model.Change coreChg, DateTime? createdTimestamp = null)
    {
        return new Model.Change
        {
            // ReSharper disable once RedundantCast
            ChangeType = (byte)coreChg.ChangeType,
            AlmetiaObject = AlmetiaObjectConverter.Convert(coreChg.AlmetiaObject, modifiedTimestamp: createdTimestamp)
        };
    }

    /// <summary>
    /// The container id falls back to the object's own ParentObjectId when none is given. External
    /// properties are converted only when the JSON object has them, otherwise null is passed. The
    /// external id map is forwarded unchanged.
    /// </summary>
    public static Core.Model.Change Convert(Model.Change jsonChg, Guid? containerId, Dictionary<ExternalId, Guid> externalIdMap = null)
    {
        return new Core.Model.Change
        {
            ChangeType = (ChangeType)jsonChg.ChangeType,
            AlmetiaObject = AlmetiaObjectConverter.Convert(jsonChg.AlmetiaObject, containerId: containerId ?? jsonChg.AlmetiaObject.ParentObjectId,
                externalIdMap: externalIdMap, externalProperties: jsonChg.AlmetiaObject.ExternalProperties != null
                    ? ExternalPropertiesConverter.Convert(jsonChg.AlmetiaObject.ExternalProperties) : null)
        };
    }
}
