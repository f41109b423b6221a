/*
 * Both methods call System.Text.Json with the shared
 * CoreJsonSerializerOptions.CamelCaseCaseInsensitive options, so camelCase, case-insensitive JSON
 * handling is set in one place.
 */
using System.Text.Json;
using Zalsavex.Plugin.Core.Serialization;

namespace Zalsavex.Plugin.Core.Transport.V2
{
    internal static class V2Json
    {
        public static string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, CoreJsonSerializerOptions.CamelCaseCaseInsensitive);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, CoreJsonSerializerOptions.CamelCaseCaseInsensitive);
        }
    }
}
