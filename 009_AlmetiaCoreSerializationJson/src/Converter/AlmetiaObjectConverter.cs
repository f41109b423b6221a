/*
 * Turns a JSON-model object into its core-model counterpart: it settles the object's id and source
 * properties, then hands both to ConvertJsonObjectToCore with the original object.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.DataMining.Model;
using Almetia.Core.Model;
using NodaTime;
using Almetia.Core.Serialization.Json.Model;
using HashingType = Almetia.Core.Serialization.Json.Model.HashingType;
using HypertextFormat = Almetia.Core.Serialization.Json.Model.HypertextFormat;
using MeasurementType = Almetia.Core.Serialization.Json.Model.MeasurementType;
using SummaryType = Almetia.Core.Serialization.Json.Model.SummaryType;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static partial class AlmetiaObjectConverter
    {
        public const string ViewName = "almetia/view/name";

        public static Almetia.Core.Model.IAlmetiaObject Convert(Almetia.Core.Serialization.Json.Model.IAlmetiaObject jsonObj)
        {
            // A null input yields null rather than an exception.
            if (jsonObj == null)
            {
                return null;
            }

            // An object without an id gets a fresh Guid, so converting the same id-less input
            // twice gives two different ids.
            var id = jsonObj.AlmetiaObjectId ?? Guid.NewGuid();
            Almetia.Core.Model.SourceProperties sourceProps = null;

            // Explicit SourceProperties win over the separate ExternalId fields when both are set.
            if (jsonObj.SourceProperties != null)
            {
                sourceProps = SourcePropertiesConverter.Convert(jsonObj.SourceProperties);
            }
            else if (jsonObj.ExternalId != null || jsonObj.ExternalIdType != null)
            {
                // A null ExternalIdType becomes its type's default value, and the tag list is
                // empty.
                sourceProps = SourcePropertiesConverter.Convert(new Almetia.Core.Serialization.Json.Model.SourceProperties
                {
                    SourceId = jsonObj.ExternalId,
                    SourceSystem = jsonObj.ExternalIdType.GetValueOrDefault(),
                    SourceTags = Array.Empty<uint>()
                });
            }

            // sourceProps is still null here when neither source form was present.
            return ConvertJsonObjectToCore(jsonObj, id, sourceProps);
        }
    }
}
