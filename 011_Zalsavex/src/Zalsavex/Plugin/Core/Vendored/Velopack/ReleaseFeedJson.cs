using System.Text.Json;

namespace Zalsavex.Plugin.Core.Vendored.Velopack;

/// <summary>
/// The release feed (releases.{channel}.json) of a Velopack release folder: one entry per
/// package file.
/// </summary>
public sealed class VelopackAssetFeed
{
    public VelopackAsset[]? Assets { get; set; }
}

/// <summary>
/// One package file of the feed. <see cref="Type"/> is "Full" or "Delta"; <see cref="Version"/>
/// is the package version as written in the feed.
/// </summary>
public sealed class VelopackAsset
{
    public string? PackageId { get; set; }

    public string? Version { get; set; }

    public string? Type { get; set; }

    public string? FileName { get; set; }
}

internal static class ReleaseFeedJson
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Throws <see cref="JsonException"/> on malformed JSON; a JSON null gives an empty feed.
    /// </summary>
    public static VelopackAssetFeed Deserialize(string json)
    {
        return JsonSerializer.Deserialize<VelopackAssetFeed>(json, Options) ?? new VelopackAssetFeed();
    }
}
