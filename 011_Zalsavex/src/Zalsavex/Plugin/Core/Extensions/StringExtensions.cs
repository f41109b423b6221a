/*
 * String helpers for quoting, comparison-aware searching, mapping file extensions to mime types,
 * building suffixed external ids and lowering a first letter. The suffix helpers produce the
 * pieces that AppendSuffixToExternalId joins with a hyphen. For example,
 * "abc".AppendSuffixToExternalId(2.MeshSuffix()) gives "abc-m2".
 */
#nullable enable
using System;
using System.IO;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extensions;

public static class StringExtensions
{
    public static string QuoteIfNotNullOrEmpty(this string str)
    {
        // Null and empty strings come back unchanged rather than as a pair of quotes.
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }

        return "'" + str + "'";
    }
    
    public static bool Contains(this string str, string value, StringComparison comparison)
    {
        // The caller chooses the comparison. An empty value is found at index 0, so it returns
        // true.
        return str.IndexOf(value, comparison) >= 0;
    }
    
    public static DomainMimeType MimeTypeFromPath(this string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return DomainMimeType.Unknown;
        }

        // Matching ignores case, so "Model.GLB" yields "glb" and maps to Gltf. A path with no
        // extension gives an empty string and Unknown.
        var extension = Path.GetExtension(filePath).TrimStart('.').ToLower();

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

    public static string AppendSuffixToExternalId(this string externalId, string suffix)
    {
        ValidationExtensions.ThrowIfNull(externalId, nameof(externalId));
        
        return $"{externalId}-{suffix}";
    }

    public static string MeshSuffix(this int idx)
    {
        return $"m{idx}";
    }

    public static string CurveSuffix(this int idx)
    {
        return $"curve{idx}";
    }

    public static string ChildComponentSuffix(this int idx)
    {
        return $"c{idx}";
    }

    public static string? ToLowerCamelCase(this string input)
    {
        // Null, empty or whitespace input returns as is. Only the first character is lowered, so
        // "HTTPClient" becomes "hTTPClient".
        if (string.IsNullOrWhiteSpace(input)) return input;

        return input.Length == 1 ? input.ToLower() : char.ToLower(input[0]) + input.Substring(1);
    }
}
