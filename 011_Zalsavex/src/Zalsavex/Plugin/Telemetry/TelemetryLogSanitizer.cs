using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetryLogSanitizer
    {
        private const string DisplayNameMask = "***";
        private const string SegmentMask = "***";
        private const string RedactedContent = "[redacted]";
        private const string EmailHashPrefix = "[email:";
        private const string UserHashPrefix = "[user:";
        private const string NonAsciiMarker = "[non-ascii]";
        /// <summary>
        /// The one ViewName value that passes through unmasked, compared ignoring case.
        /// </summary>
        private const string Zalsavex3dViewName = "Zalsavex 3D View";

        /// <summary>
        /// Path segments that SanitizePath keeps in clear text, compared ignoring case; any other
        /// folder name is masked.
        /// </summary>
        private static readonly HashSet<string> KnownPathSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Users",
            "Desktop",
            "Downloads",
            "Program Files",
            "Local",
            "Roaming",
            "AppData",
            "Zalsavex"
        };

        private static readonly HashSet<string> EmailAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Email",
            "UserEmail",
            "user.email"
        };

        private static readonly HashSet<string> DisplayNameAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UserName",
            "UserDisplayName",
            "DisplayName"
        };

        private static readonly HashSet<string> ContentAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Content"
        };

        /// <summary>
        /// Values under these keys are replaced whole by [redacted]; the set ignores case, so
        /// authInfo and AuthInfo are one entry.
        /// </summary>
        private static readonly HashSet<string> CredentialAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "authInfo",
            "AuthInfo",
            "authInfoJson",
            "RefreshToken",
            "AccessToken",
            "IdToken",
            "ClientSecret"
        };

        /// <summary>
        /// Url is handled by SanitizeUrl; every other key here, FileName included, goes through
        /// SanitizePath.
        /// </summary>
        private static readonly HashSet<string> PathAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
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
            "versionDirectory"
        };

        private static readonly HashSet<string> TitleAttributeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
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
            "projectName"
        };

        /// <summary>
        /// Matches an address anywhere in a string; because SanitizeStringAttribute uses IsMatch, a
        /// value with an embedded address is hashed as a whole.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A drive letter not preceded by a letter or digit, then folders each ending in a
        /// backslash, then a last part that may contain spaces and runs until a character not
        /// allowed in file names or a line break.
        /// </summary>
        private static readonly Regex WindowsPathRegex = new Regex(
            @"(?<![A-Za-z0-9])([A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Two leading backslashes, a server and a share, then any further segments.
        /// </summary>
        private static readonly Regex UncPathRegex = new Regex(
            @"(?<![A-Za-z0-9])(\\\\[^\\]+\\[^\\]+(?:\\[^\\/:*?""<>|\r\n]*)*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Runs until whitespace, a quote or an angle bracket, so the whole URL, query included, is
        /// replaced.
        /// </summary>
        private static readonly Regex ZalsavexProtocolUrlRegex = new Regex(
            @"zalsavex:\/\/[^\s""<>]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static string SanitizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null becomes an empty string, while an empty string is returned as it is.
                return text ?? string.Empty;
            }

            // Protocol URLs go first, so their contents are replaced whole before the email and
            // path passes can rewrite pieces of them; the email hash text has no drive or
            // backslash for the later path passes to match.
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

            // Strings are sanitized by key; string arrays and lists match the next check and come
            // back as a new List<string>.
            if (value is string stringValue)
            {
                return SanitizeStringAttribute(key, stringValue);
            }

            if (value is IEnumerable<string> enumerableValue)
            {
                var sanitizedList = new List<string>();
                foreach (var item in enumerableValue)
                {
                    sanitizedList.Add(SanitizeStringAttribute(key, item));
                }
                return sanitizedList;
            }

            // Only the string elements of an object array are sanitized; numbers, nested arrays
            // and other objects are copied unchanged into the new array.
            if (value is object[] objectArray)
            {
                var sanitizedArray = new object[objectArray.Length];
                for (var i = 0; i < objectArray.Length; i++)
                {
                    sanitizedArray[i] = objectArray[i] is string item
                        ? SanitizeStringAttribute(key, item)
                        : objectArray[i];
                }
                return sanitizedArray;
            }

            // Any other type, such as numbers or dictionaries, is returned unchanged.
            return value;
        }

        public static string SanitizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Splits on both separators but rejoins with only one of them: a backslash if the path
            // contains any, otherwise a slash.
            var separator = path.IndexOf('\\') >= 0 ? '\\' : '/';
            var segments = path.Split(separatorArray, StringSplitOptions.None);
            var sanitizedSegments = new string[segments.Length];

            for (var i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                // Empty segments are kept so leading separators survive; for example,
                // \\srv\share\a.txt becomes \\***\***\***.txt.
                if (string.IsNullOrEmpty(segment))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                if (IsDriveSegment(segment, i))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                // Checked before the last-segment rule, so a path ending in a known name such as
                // Desktop keeps it.
                if (KnownPathSegments.Contains(segment))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                if (i == segments.Length - 1)
                {
                    sanitizedSegments[i] = MaskFileSegment(segment);
                    continue;
                }

                sanitizedSegments[i] = SegmentMask;
            }

            return string.Join(separator.ToString(), sanitizedSegments);
        }

        public static string HashEmail(string email)
        {
            // Trimming and lower-casing make the hash ignore case and surrounding spaces.
            var normalized = email.Trim().ToLowerInvariant();
            var result = EmailHashPrefix + ComputeSha256Hex(normalized) + "]";

            var userWithoutAlias = StripPlusAlias(normalized);
            if (userWithoutAlias != null && !string.Equals(userWithoutAlias, normalized, StringComparison.Ordinal))
            {
                result += UserHashPrefix + ComputeSha256Hex(userWithoutAlias) + "]";
            }

            return result;
        }

        private static string SanitizeStringAttribute(string key, string value)
        {
            // The email check comes first and applies under any key, so an address inside a Path
            // or Content value hashes the whole value instead of masking or redacting it.
            if (EmailAttributeKeys.Contains(key) || LooksLikeEmail(value))
            {
                return HashEmail(value);
            }

            // Display names become *** whatever their content.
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
                // Only the exact Zalsavex 3D View name, ignoring case, passes through; every other
                // title is masked.
                if (key.Equals("ViewName", StringComparison.OrdinalIgnoreCase)
                    && value.Equals(Zalsavex3dViewName, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }

                return SanitizeTitle(value);
            }

            return SanitizeText(value);
        }

        private static string SanitizeTitle(string value)
        {
            // Only the mask and an optional marker remain; for example, a title with any character
            // above 127 becomes ***[non-ascii].
            var result = DisplayNameMask;
            if (ContainsNonAscii(value))
            {
                result += NonAsciiMarker;
            }

            return result;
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
            return EmailRegex.Replace(text, match => HashEmail(match.Value));
        }

        private static string ReplacePaths(string text, Regex pathRegex)
        {
            return pathRegex.Replace(text, match => SanitizePath(match.Value));
        }

        private static string MaskFileSegment(string segment)
        {
            // plan.v2.rvt gives ***.rvt, while a leading dot as in .gitignore or a trailing dot
            // gives plain ***.
            var lastDot = segment.LastIndexOf('.');
            if (lastDot > 0 && lastDot < segment.Length - 1)
            {
                return SegmentMask + segment.Substring(lastDot);
            }

            return SegmentMask;
        }

        private static string StripPlusAlias(string normalizedEmail)
        {
            var atIndex = normalizedEmail.IndexOf('@');
            // Returns null when there is no local part before @ or no plus in it, which HashEmail
            // treats as having no alias.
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

            var domain = normalizedEmail.Substring(atIndex);
            return localPart.Substring(0, plusIndex) + domain;
        }

        private static string ComputeSha256Hex(string value)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // Yields 64 lowercase hex characters from the SHA-256 digest of the UTF-8 bytes.
            var hash = sha.ComputeHash(bytes);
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

        private static bool IsDriveSegment(string segment, int index)
        {
            // Only the first segment can count as a drive, as with C:; a colon later in the path
            // is masked like any other name.
            return index == 0 && segment.Length >= 2 && segment[1] == ':';
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The split characters for SanitizePath, which always splits on both kinds.
        /// </summary>
        private static readonly char[] separatorArray = { '\\', '/' };
    }
}
