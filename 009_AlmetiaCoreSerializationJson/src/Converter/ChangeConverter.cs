/*
 * Converts a single change between the core and JSON models. The change type is cast between its
 * enum and a byte, and the changed object is handed to AlmetiaObjectConverter in either direction.
 */
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Collections.Generic;
using System.Text;
using AlmetiaCoreModel = Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ChangeConverter
    {
        public static Serialization.Json.Model.Change Convert(AlmetiaCoreModel.Change coreChg, DateTime? createdTimestamp = default)
        {
            // The optional createdTimestamp is only passed on to the object conversion; when it is
            // left out, the default null is forwarded.
            return new Serialization.Json.Model.Change()
            {
                ChangeType = (byte)coreChg.ChangeType,
                AlmetiaObject = AlmetiaObjectConverter.Convert(coreChg.AlmetiaObject, createdTimestamp: createdTimestamp)
            };
        }

        /// <summary>
        /// A non-null containerId overrides the object's own ParentObjectId. External properties
        /// are converted only when present. jsonChg.AlmetiaObject must not be null.
        /// </summary>
        public static AlmetiaCoreModel.Change Convert(Serialization.Json.Model.Change jsonChg, Guid? containerId, Dictionary<AlmetiaCoreModel.ExternalId, Guid> externalIdMap = null)
        {
            // The external-id map is forwarded unchanged, so every change converted with the same
            // map resolves external ids against the same entries.
            return new AlmetiaCoreModel.Change()
            {
                ChangeType = (AlmetiaCoreModel.ChangeType)jsonChg.ChangeType,
                AlmetiaObject = AlmetiaObjectConverter.Convert(jsonChg.AlmetiaObject, containerId: containerId ?? jsonChg.AlmetiaObject.ParentObjectId, externalProperties: jsonChg.AlmetiaObject.ExternalProperties != null ? ExternalPropertiesConverter.Convert(jsonChg.AlmetiaObject.ExternalProperties) : null, externalIdMap: externalIdMap)
            };
        }
    }
}
