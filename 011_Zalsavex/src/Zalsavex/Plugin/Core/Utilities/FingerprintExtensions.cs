using System.Text.Json;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// The JSON form of a fingerprint that published assets carry (DomainCommonTopLevelAsset.Fingerprint)
/// and that DomainThreeDModelDynamicAsset reads back.
/// </summary>
public static class FingerprintExtensions
{
    public static string ToJson(this Fingerprint fingerprint) => JsonSerializer.Serialize(fingerprint);
}
