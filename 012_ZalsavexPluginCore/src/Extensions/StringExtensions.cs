/*
 * Small string helpers: quoting, substring search with a chosen comparison, mapping a file
 * extension to a domain MIME type, building suffixed external ids and lower-camel-casing.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Null and empty strings come back unchanged; "abc" becomes "'abc'".
    /// </summary>
    public static string? QuoteIfNotNullOrEmpty(this string? str)
        => string.IsNullOrEmpty(str) ? str : $"'{str}'";

    /// <summary>
    /// An empty value is found at index 0, so it always yields true.
    /// </summary>
    public static bool Contains(this string str, string value, StringComparison comparison)
        => str.IndexOf(value, comparison) >= 0;

    public static DomainMimeType MimeTypeFromPath(this string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return DomainMimeType.Unknown;

        // Matching ignores case and a leading dot, so "A.JPG" maps to Jpg and a name with no
        // extension maps to Unknown.
        string extension = Path.GetExtension(filePath).TrimStart('.').ToLower();

        return extension switch
        {
            "jpg" or "jpeg" => DomainMimeType.Jpg,
            "png" => DomainMimeType.Png,
            "svg" => DomainMimeType.Svg,
            "pdf" => DomainMimeType.Pdf,
            "dwg" => DomainMimeType.Dwg,
            "glb" or "gltf" => DomainMimeType.Gltf,
            "obj" => DomainMimeType.Obj,
            _ => DomainMimeType.Unknown
        };
    }

    /// <summary>
    /// With the suffix helpers below, "wall" and 2.MeshSuffix() give "wall-m2"; a null suffix
    /// leaves a trailing dash.
    /// </summary>
    public static string AppendSuffixToExternalId(this string externalId, string suffix)
    {
        ValidationExtensions.ThrowIfNull(externalId, nameof(externalId));
        return $"{externalId}-{suffix}";
    }

    public static string MeshSuffix(this int idx) => $"m{idx}";

    public static string CurveSuffix(this int idx) => $"curve{idx}";

    public static string ChildComponentSuffix(this int idx) => $"c{idx}";

    /// <summary>
    /// Only the first character is lowered, so "URLPath" becomes "uRLPath"; null, empty and
    /// whitespace input is returned as is.
    /// </summary>
    public static string ToLowerCamelCase(this string input)
        => string.IsNullOrWhiteSpace(input) ? input : input.Length == 1 ? input.ToLower() : char.ToLower(input[0]) + input[1..];
}
