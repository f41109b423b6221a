namespace Zalsavex.Plugin.Core.Models.Metadata;

/// <summary>
/// Identifies the machine an asset was published from (see FingerprintHelper).
/// </summary>
public class Fingerprint
{
    public string? MacAddress { get; set; }
}
