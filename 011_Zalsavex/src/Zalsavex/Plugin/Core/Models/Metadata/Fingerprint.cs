using System.Text.Json;

namespace Zalsavex.Plugin.Core.Models.Metadata;

/// <summary>
/// Identifies the machine an asset was published from (see FingerprintHelper).
/// </summary>
public class Fingerprint
{
    public string? MacAddress { get; set; }

    /// <summary>The JSON form kept in a top-level asset's external properties (read back by DomainThreeDModelDynamicAsset.GetFingerprint).</summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}
