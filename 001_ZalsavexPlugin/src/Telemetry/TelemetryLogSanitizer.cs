/*
 * Redacts personal data from log text and attributes before export. SanitizeText handles free text
 * with regex passes in a fixed order: zalsavex protocol URLs are collapsed, email addresses are
 * replaced by SHA-256 hashes, then drive-letter and UNC paths have their unrecognised segments
 * masked. SanitizeAttribute decides by attribute key instead, choosing hashing, a fixed mask, full
 * redaction, path or URL masking, or title masking. It falls back to SanitizeText for keys it does
 * not know. Every key set compares case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalsavex.Plugin.Telemetry;

/// <summary>
/// Redacts sensitive values from OTLP log records before they leave the process.
/// </summary>
public static class TelemetryLogSanitizer
{
    private const string DisplayNameMask = "***";
    private const string SegmentMask = "***";
    private const string RedactedContent = "[redacted]";
    private const string EmailHashPrefix = "[email:";
    private const string UserHashPrefix = "[user:";
    private const string NonAsciiMarker = "[non-ascii]";
    private const string Zalsavex3dViewName = "Zalsavex 3D View";

    /// <summary>
    /// Path segments kept verbatim by SanitizePath, matched case-insensitively; any other segment
    /// is masked.
    /// </summary>
    private static readonly HashSet<string> KnownPathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "Users",
        "Desktop",
        "Downloads",
        "Program Files",
        "Local",
        "Roaming",
        "AppData",
        "Zalsavex",
    };

    private static readonly HashSet<string> EmailAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Email",
        "UserEmail",
        "user.email",
    };

    private static readonly HashSet<string> DisplayNameAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "UserName",
        "UserDisplayName",
        "DisplayName",
    };

    private static readonly HashSet<string> ContentAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content",
    };

    /// <summary>
    /// authInfo and AuthInfo are the same entry under the ordinal-ignore-case comparer.
    /// </summary>
    private static readonly HashSet<string> CredentialAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authInfo",
        "AuthInfo",
        "authInfoJson",
        "RefreshToken",
        "AccessToken",
        "IdToken",
        "ClientSecret",
    };

    /// <summary>
    /// Values under these keys are treated as paths, except Url, which SanitizeStringAttribute
    /// sends to URL masking instead.
    /// </summary>
    private static readonly HashSet<string> PathAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "DocumentPath",
        "PathName",
        "Path",
        "FilePath",
        "AppsPath",
        "PluginRootPath",
        "ImagePath",
        "AssemblyPath",
        "FileName",
        "Url",
        "directory",
        "filePath",
        "settingsPath",
        "NLogConfigPath",
        "LogFilePath",
        "installedPath",
        "appsPath",
        "appsVersionedPath",
        "pluginsPath",
        "installPath",
        "appsRootPath",
        "versionDirectory",
    };

    private static readonly HashSet<string> TitleAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "DocumentTitle",
        "ViewTitle",
        "ViewName",
        "ProjectName",
        "Title",
        "GeneralName",
        "sheetSetAssetName",
        "DocumentAssetName",
        "modelName",
        "projectName",
    };

    private static readonly Regex EmailRegex = new(
        @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lookbehind rejects a drive letter directly after a letter or digit. Segments may contain
    /// spaces, so a match runs until a reserved character, a line break or the end of the text.
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(
        @"(?<![A-Za-z0-9])([A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches \\server\share followed by any further segments.
    /// </summary>
    private static readonly Regex UncPathRegex = new(
        @"(?<![A-Za-z0-9])(\\\\[^\\]+\\[^\\]+(?:\\[^\\/:*?""<>|\r\n]*)*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Everything after the scheme up to whitespace, a double quote or an angle bracket belongs to
    /// the match.
    /// </summary>
    private static readonly Regex ZalsavexProtocolUrlRegex = new(
        @"zalsavex://[^\s""<>]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly char[] separatorArray = { '\\', '/' };

    public static string SanitizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Protocol URLs go first, so their whole query, whatever it contains, is already gone when
        // the email and path passes run.
        var sanitized = ReplaceZalsavexProtocolUrls(text);
        sanitized = ReplaceEmails(sanitized);
        sanitized = ReplacePaths(sanitized, WindowsPathRegex);
        sanitized = ReplacePaths(sanitized, UncPathRegex);
        return sanitized;
    }

    public static object SanitizeAttribute(string key, object value)
    {
        if (value == null)
        {
            return null;
        }

        // A string[] matches the IEnumerable<string> case before object[], so it comes back as a
        // List<string>. Object arrays keep non-string items unchanged, and nested collections are
        // not descended into.
        switch (value)
        {
            case string stringValue:
                return SanitizeStringAttribute(key, stringValue);
            case IEnumerable<string> enumerable:
            {
                var sanitized = new List<string>();
                foreach (var item in enumerable)
                {
                    sanitized.Add(SanitizeStringAttribute(key, item));
                }

                return sanitized;
            }
            case object[] objectArray:
            {
                var sanitized = new object[objectArray.Length];
                for (var index = 0; index < objectArray.Length; index++)
                {
                    sanitized[index] = objectArray[index] is string itemString
                        ? SanitizeStringAttribute(key, itemString)
                        : objectArray[index];
                }

                return sanitized;
            }
            default:
                return value;
        }
    }

    /// <summary>
    /// Splits on both separators but rejoins with one: backslash if the path has any, else slash.
    /// Empty segments, a leading drive such as C: and known folder names stay. Every other segment
    /// becomes ***, except the last, which keeps its extension. Example:
    /// C:\Users\someone\Projects\plan.txt gives C:\Users\***\***\***.txt, and \\server\share\x
    /// gives \\***\***\***.
    /// </summary>
    public static string SanitizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        var separator = path.IndexOf('\\') >= 0 ? '\\' : '/';
        var segments = path.Split(separatorArray);
        var sanitizedSegments = new string[segments.Length];
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            if (string.IsNullOrEmpty(segment))
            {
                sanitizedSegments[index] = segment;
                continue;
            }

            if (IsDriveSegment(segment, index))
            {
                sanitizedSegments[index] = segment;
                continue;
            }

            if (KnownPathSegments.Contains(segment))
            {
                sanitizedSegments[index] = segment;
                continue;
            }

            var isFinalSegment = index == segments.Length - 1;
            sanitizedSegments[index] = isFinalSegment ? MaskFileSegment(segment) : SegmentMask;
        }

        return string.Join(separator.ToString(), sanitizedSegments);
    }

    public static string HashEmail(string email)
    {
        var normalized = email.Trim().ToLowerInvariant();
        var emailHash = ComputeSha256Hex(normalized);
        var result = $"{EmailHashPrefix}{emailHash}]";

        var aliasStripped = StripPlusAlias(normalized);
        if (aliasStripped is not null && !string.Equals(aliasStripped, normalized, StringComparison.Ordinal))
        {
            result += $"{UserHashPrefix}{ComputeSha256Hex(aliasStripped)}]";
        }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed priority. Because LooksLikeEmail matches anywhere in the value, any
    /// value containing an address is hashed whole under any key, ahead of every key-based rule.
    /// </summary>
    private static string SanitizeStringAttribute(string key, string value)
    {
        if (EmailAttributeKeys.Contains(key) || LooksLikeEmail(value))
        {
            return HashEmail(value);
        }

        if (DisplayNameAttributeKeys.Contains(key))
        {
            return DisplayNameMask;
        }

        if (ContentAttributeKeys.Contains(key) || CredentialAttributeKeys.Contains(key))
        {
            return RedactedContent;
        }

        if (PathAttributeKeys.Contains(key))
        {
            if (key.Equals("Url", StringComparison.OrdinalIgnoreCase))
            {
                return SanitizeUrl(value);
            }

            return SanitizePath(value);
        }

        if (TitleAttributeKeys.Contains(key))
        {
            // The built-in 3D view name is the only title value passed through unmasked, and only
            // under the ViewName key.
            if (key.Equals("ViewName", StringComparison.OrdinalIgnoreCase)
                && value.Equals(Zalsavex3dViewName, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return SanitizeTitle(value);
        }

        return SanitizeText(value);
    }

    /// <summary>
    /// Title text is never kept; the result is *** or ***[non-ascii], recording only whether any
    /// character is above 127.
    /// </summary>
    private static string SanitizeTitle(string value)
    {
        var sanitized = DisplayNameMask;
        if (ContainsNonAscii(value))
        {
            sanitized += NonAsciiMarker;
        }

        return sanitized;
    }

    private static string SanitizeUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return url;
        }

        if (url.StartsWith("zalsavex://", StringComparison.OrdinalIgnoreCase))
        {
            return "zalsavex://[redacted]";
        }

        var queryIndex = url.IndexOf('?');
        if (queryIndex >= 0)
        {
            return url.Substring(0, queryIndex) + "[query-redacted]";
        }

        return url;
    }

    private static string ReplaceZalsavexProtocolUrls(string text)
    {
        return ZalsavexProtocolUrlRegex.Replace(text, "zalsavex://[redacted]");
    }

    private static string ReplaceEmails(string text)
    {
        return EmailRegex.Replace(
            text,
            match => HashEmail(match.Value));
    }

    private static string ReplacePaths(string text, Regex pathRegex)
    {
        return pathRegex.Replace(
            text,
            match => SanitizePath(match.Value));
    }

    /// <summary>
    /// Keeps an extension only when the last dot is neither the first nor the last character:
    /// plan.txt becomes ***.txt, while .config and plan. become ***.
    /// </summary>
    private static string MaskFileSegment(string segment)
    {
        var extensionIndex = segment.LastIndexOf('.');
        if (extensionIndex > 0 && extensionIndex < segment.Length - 1)
        {
            return $"{SegmentMask}{segment.Substring(extensionIndex)}";
        }

        return SegmentMask;
    }

    private static string StripPlusAlias(string normalizedEmail)
    {
        var atIndex = normalizedEmail.IndexOf('@');
        if (atIndex <= 0)
        {
            return null;
        }

        var localPart = normalizedEmail.Substring(0, atIndex);
        var plusIndex = localPart.IndexOf('+');
        if (plusIndex < 0)
        {
            return null;
        }

        var aliasBase = localPart.Substring(0, plusIndex);
        return aliasBase + normalizedEmail.Substring(atIndex);
    }

    private static string ComputeSha256Hex(string value)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
        return ToHex(hash);
    }

    private static bool LooksLikeEmail(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && EmailRegex.IsMatch(value);
    }

    private static bool ContainsNonAscii(string value)
    {
        return value.Any(c => c > 127);
    }

    /// <summary>
    /// A drive segment is recognised only as the first segment with a colon as its second
    /// character, such as C:.
    /// </summary>
    private static bool IsDriveSegment(string segment, int index)
    {
        return index == 0 && segment.Length >= 2 && segment[1] == ':';
    }

    /// <summary>
    /// Two lowercase hex digits per byte, so a SHA-256 hash gives 64 characters.
    /// </summary>
    private static string ToHex(byte[] bytes)
    {
        var builder = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
        {
            builder.Append(b.ToString("x2"));
        }

        return builder.ToString();
    }
}
