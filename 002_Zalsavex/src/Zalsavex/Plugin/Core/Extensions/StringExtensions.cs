/*
 * String helpers for quoting, comparison-aware substring search, mapping file extensions to
 * MimeType and building suffixed external Ids.
 */
using System;
using System.IO;
using Almetia.Core.Model;


namespace Zalsavex.Plugin.Core.Extensions
{
    public static class StringExtensions
    {
        public static string QuoteIfNotNullOrEmpty(this string str)
        {
            // Null and empty strings pass through unchanged; anything else is wrapped in single
            // quotes, so abc becomes 'abc'.
            if (string.IsNullOrEmpty(str))
                return str;
            return "'" + str + "'";
        }

        public static bool Contains(this string str, string value, StringComparison comparison)
        {
            // An empty value is found at index 0, so the method returns true.
            return str.IndexOf(value, comparison) >= 0;
        }
        
        public static MimeType MimeTypeFromPath(this string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return MimeType.Unknown;

            // Matching ignores case: a path ending in Plan.JPEG gives jpeg and then MimeType.Jpg,
            // and glb maps to Gltf. A path without an extension gives an empty string and Unknown.
            var extensionWithoutDot = Path.GetExtension(filePath).TrimStart(new char[] { '.' }).ToLower();
            return extensionWithoutDot switch
            {
                "jpg" or "jpeg" => MimeType.Jpg,
                "png" => MimeType.Png,
                "svg" => MimeType.Svg,
                "pdf" => MimeType.Pdf,
                "dwg" => MimeType.Dwg,
                "glb" => MimeType.Gltf,
                _ => MimeType.Unknown
            };
        }
        
        public static string AppendSuffixToExternalId(this string externalId, string suffix)
        {
            externalId.ThrowIfNull(nameof(externalId));
            // The parts are joined with a hyphen, so
            // "abc".AppendSuffixToExternalId(3.MeshSuffix()) gives abc-m3 and
            // 0.ChildComponentSuffix() gives abc-c0.
            return $"{externalId}-{suffix}";
        }
        
        public static string MeshSuffix(this int idx)
        {
            return $"m{idx}";
        }
        
        public static string ChildComponentSuffix(this int idx)
        {
            return $"c{idx}";
        }
    }
}
