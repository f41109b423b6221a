/*
 * Wraps System.Text.Json with the shared camel-case, case-insensitive options; Deserialize
 * suppresses the nullable warning on its result.
 */
using Zalsavex.Plugin.Core.Serialization;
using System.Text.Json;

namespace Zalsavex.Plugin.Core.Transport.V2;

internal static class V2Json
{
    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, CoreJsonSerializerOptions.CamelCaseCaseInsensitive);
    }

    public static T Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, CoreJsonSerializerOptions.CamelCaseCaseInsensitive)!;
    }
}
