/*
 * Converts single changes in both directions between the JSON and core models, and delegates the
 * wrapped object to AlmetiaObjectConverter. ChangeType crosses as a number: the JSON value is cast
 * to the ChangeType enum on the way in, and back to a byte on the way out.
 */
using System;
using Almetia.Core.Model;
using Almetia.Core.Services;
using Almetia.UserManagement.Common.Model;
using CoreModel = Almetia.Core.Model;
using CoreService = Almetia.Core.Services;
using JSON = Almetia.Core.Serialization.Json.Model;
using JsonModel = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ChangeConverter
    {
        /// <summary>
        /// A non-null parentObjectId overrides the parent id stored on the JSON object. External
        /// properties are converted only when present. idMapService is passed through unchanged and
        /// may be null.
        /// </summary>
        public static CoreModel.Change Convert(JsonModel.Change jsonChg, Guid? parentObjectId, IExternalObjectIdMapService idMapService = null)
        {
            return new CoreModel.Change
            {
                ChangeType = (ChangeType)jsonChg.ChangeType,
                AlmetiaObject = AlmetiaObjectConverter.Convert(
                    almetiaObject: jsonChg.AlmetiaObject,  // this contains the JsonModel types
                    parentObjectId: parentObjectId ?? jsonChg.AlmetiaObject.ParentObjectId,
                    externalProperties: jsonChg.AlmetiaObject.ExternalProperties != null ? ExternalPropertiesConverter.Convert(jsonChg.AlmetiaObject.ExternalProperties) : null,
                    idMapService: idMapService),
            };
        }

        /// <summary>
        /// createdTimestamp goes to the object converter, and is null when the caller gives none.
        /// </summary>
        public static JSON.Change Convert(CoreModel.Change coreChg, DateTime? createdTimestamp = null)
        {
            return new JSON.Change
            {
                ChangeType = (byte)coreChg.ChangeType,
                AlmetiaObject = AlmetiaObjectConverter.Convert(
                    almetiaObject: coreChg.AlmetiaObject,
                    createdTimestamp: createdTimestamp),
            };
        }
    }
}
