// Stand-in for the product's backend: reading and writing the JSON bodies. The plug-ins write camelCase JSON whose
// numbers may come as strings; the objects they send (boards, comments, assets, ...) are kept as JSON as they came.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Backend.StandIn;

public static class JsonHelpers
{
    public static readonly JsonSerializerOptions Options = Apply(new JsonSerializerOptions());

    public static JsonSerializerOptions Apply(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.PropertyNameCaseInsensitive = true;
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        return options;
    }

    public static async Task<JsonNode?> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    public static IResult Json(object? value, int status = StatusCodes.Status200OK) =>
        Results.Json(value, Options, statusCode: status);

    /// <summary>The node's property, looked up without regard to case.</summary>
    public static JsonNode? Get(this JsonNode? node, string name)
    {
        if (node is not JsonObject obj)
        {
            return null;
        }

        foreach (var (key, value) in obj)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    public static string? Text(this JsonNode? node, string name) => node.Get(name) is JsonValue v ? v.ToString() : null;

    public static Guid? GuidOf(this JsonNode? node, string name) => Guid.TryParse(node.Text(name), out var g) ? g : null;

    public static long? LongOf(this JsonNode? node, string name) =>
        long.TryParse(node.Text(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;

    public static uint? ObjectType(this JsonNode? node) =>
        uint.TryParse(node.Text("almetiaObjectType"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : null;

    /// <summary>Sets a property, replacing one of the same name in any case.</summary>
    public static void Set(this JsonObject obj, string name, JsonNode? value)
    {
        var existing = obj.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            obj.Remove(existing);
        }

        if (value != null)
        {
            obj[name] = value;
        }
    }

    public static string Iso(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
