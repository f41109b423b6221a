/*
 * Keeps one shared JsonSerializerOptions, Default, built from a registry of converters keyed by
 * converter type. The options are layered: the default settings come first, the server layer adds
 * every registered converter, and the client layer also writes numbers as strings. Default is the
 * client layer. AddConverter rebuilds Default from scratch, so options fetched earlier keep the
 * old converter set.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Serialization.Json.Serializer;
using NodaTime.Serialization.SystemTextJson;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Almetia.Core.Serialization.Json
{
    public static class AlmetiaJsonSerializerOptions
    {
        public static JsonSerializerOptions Default { get; private set; }

        private static ConcurrentDictionary<Type, JsonConverter> Converters { get; }

        static AlmetiaJsonSerializerOptions()
        {
            // Starts with three converters. Each key is the converter's own type, so at most one
            // instance of each converter class is kept.
            Converters = new ConcurrentDictionary<Type, JsonConverter>(
            new Dictionary<Type, JsonConverter>
            {
                { typeof(AlmetiaObjectConverter), new AlmetiaObjectConverter() },
                { typeof(StyleComponentConverter), new StyleComponentConverter() },
                { typeof(IsoDateTimeConverter), new IsoDateTimeConverter() }
            });
            Default = ApplyClientJsonSerializerOptions(new JsonSerializerOptions());
        }

        public static void AddConverter(JsonConverter converter)
        {
            // A converter of an already registered type replaces the earlier instance rather than
            // being added twice.
            Converters[converter.GetType()] = converter;
            // A fresh options object is built because System.Text.Json options cannot be changed
            // once they have been used for serialization.
            Default = ApplyClientJsonSerializerOptions(new JsonSerializerOptions());
        }

        public static JsonSerializerOptions ApplyDefaultJsonSerializerOptions(JsonSerializerOptions options)
        {
            options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.NumberHandling = JsonNumberHandling.AllowReadingFromString;
            options.ConfigureForNodaTime(NodaTime.DateTimeZoneProviders.Tzdb);
            options.TypeInfoResolver = new DefaultJsonTypeInfoResolver();
            return options;
        }

        public static JsonSerializerOptions ApplyServerJsonSerializerOptions(JsonSerializerOptions options)
        {
            options = ApplyDefaultJsonSerializerOptions(options);
            // Converters are added in the dictionary's enumeration order, which is not guaranteed
            // to match the order they were registered.
            foreach (var converter in Converters.Values)
            {
                options.Converters.Add(converter);
            }
            return options;
        }

        public static JsonSerializerOptions ApplyClientJsonSerializerOptions(JsonSerializerOptions options)
        {
            options = ApplyServerJsonSerializerOptions(options);
            // Replaces the number handling with both flags, so a value such as 3.5 is written as
            // "3.5" and can still be read from either form.
            options.NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString;
            return options;
        }
    }
}
