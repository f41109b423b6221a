/*
 * Thin wrappers around System.Text.Json that always use AlmetiaJsonSerializerOptions.Default and
 * treat missing input as no value.
 */
using System.Text.Json;

namespace Almetia.Core.Serialization.Json
{
    public static class AlmetiaJsonSerializer
    {
        #region Conversion to/from Json String

        /// <summary>
        /// A null value gives null rather than the JSON text "null".
        /// </summary>
        public static string Serialize<TValue>(TValue value)
        {
            return value is null ? null : JsonSerializer.Serialize(value, AlmetiaJsonSerializerOptions.Default);
        }

        public static TValue Deserialize<TValue>(byte[] json)
        {
            // Null or zero-length bytes give default(TValue) without parsing; that is null for a
            // class and 0 for an int.
            return json is null || json.Length == 0 ? default : JsonSerializer.Deserialize<TValue>(json, AlmetiaJsonSerializerOptions.Default);
        }

        public static TValue Deserialize<TValue>(string json)
        {
            // Null, empty or whitespace-only text is treated the same way and returns default.
            return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<TValue>(json, AlmetiaJsonSerializerOptions.Default);
        }
        #endregion

        #region Conversion to/from Json Document

        public static JsonDocument SerializeToDocument<TValue>(TValue value)
        {
            // A null value gives a null document rather than one holding JSON null.
            return value is null ? null : JsonSerializer.SerializeToDocument(value, AlmetiaJsonSerializerOptions.Default);
        }

        public static TValue Deserialize<TValue>(JsonDocument jsonDocument)
        {
            return jsonDocument is null ? default : JsonSerializer.Deserialize<TValue>(jsonDocument, AlmetiaJsonSerializerOptions.Default);
        }

        #endregion
    }
}
