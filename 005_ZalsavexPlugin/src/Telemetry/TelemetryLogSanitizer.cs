using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetryLogSanitizer
    {
        private const String DisplayNameMask = "***";
        private const String SegmentMask = "***";
        private const String RedactedContent = "[redacted]";
        private const String EmailHashPrefix = "[email:";
        private const String UserHashPrefix = "[user:";
        private const String NonAsciiMarker = "[non-ascii]";
        private const String Zalsavex3dViewName = "Zalsavex 3D View";

        /// <summary>
        /// Path segments SanitizePath keeps in clear, matched ignoring case, so "users" is kept
        /// too; every other folder name becomes ***.
        /// </summary>
        private static readonly HashSet<String> KnownPathSegments = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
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

        /// <summary>
        /// Keys in these sets are compared ignoring case, and a key match decides the rule whatever
        /// the value holds.
        /// </summary>
        private static readonly HashSet<String> EmailAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            "Email",
            "UserEmail",
            "user.email"
        };

        private static readonly HashSet<String> DisplayNameAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            "UserName",
            "UserDisplayName",
            "DisplayName"
        };

        private static readonly HashSet<String> ContentAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            "Content"
        };

        private static readonly HashSet<String> CredentialAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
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
        /// Values under these keys are treated as paths, except Url, which goes to SanitizeUrl
        /// instead.
        /// </summary>
        private static readonly HashSet<String> PathAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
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

        private static readonly HashSet<String> TitleAttributeKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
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
        /// Finds an address anywhere in text: a local part, @, a domain and a final part of at
        /// least two letters, bounded by word boundaries.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(
            @"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches drive paths such as C:\dir\file; the lookbehind stops a match starting mid-word,
        /// and since the last segment may hold spaces, the match runs until a forbidden path
        /// character or line end.
        /// </summary>
        private static readonly Regex WindowsPathRegex = new Regex(
            @"(?<![A-Za-z0-9])([A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches UNC paths: two backslashes, a server and a share, then any further segments.
        /// </summary>
        private static readonly Regex UncPathRegex = new Regex(
            @"(?<![A-Za-z0-9])(\\\\[^\\]+\\[^\\]+(?:\\[^\\/:*?""<>|\r\n]*)*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ZalsavexProtocolUrlRegex = new Regex(
            @"zalsavex://[^\s""<>]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Char[] separatorArray = new Char[] { '\\', '/' };

        public static String SanitizeText(String text)
        {
            // Null becomes an empty string; an empty string is returned as is.
            if (String.IsNullOrEmpty(text))
            {
                return text ?? String.Empty;
            }

            String sanitized = ReplaceZalsavexProtocolUrls(text);
            sanitized = ReplaceEmails(sanitized);
            sanitized = ReplacePaths(sanitized, WindowsPathRegex);
            sanitized = ReplacePaths(sanitized, UncPathRegex);
            return sanitized;
        }

        public static Object SanitizeAttribute(String key, Object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is String stringValue)
            {
                return SanitizeStringAttribute(key, stringValue);
            }

            // Checked before Object[]: a String[] is also an Object[] through array covariance, so
            // it lands here and comes back as a List<String>.
            if (value is IEnumerable<String> stringEnumerable)
            {
                var sanitized = new List<String>();
                foreach (String item in stringEnumerable)
                {
                    sanitized.Add(SanitizeStringAttribute(key, item));
                }

                return sanitized;
            }

            // Only string elements are sanitized; all other elements are copied unchanged.
            if (value is Object[] objectArray)
            {
                var sanitized = new Object[objectArray.Length];
                for (Int32 i = 0; i < objectArray.Length; i++)
                {
                    sanitized[i] = objectArray[i] is String item
                        ? SanitizeStringAttribute(key, item)
                        : objectArray[i];
                }

                return sanitized;
            }

            // Numbers, booleans and any other types are returned unchanged.
            return value;
        }

        public static String SanitizePath(String path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }

            // The rebuilt path uses a backslash if the input has any, otherwise a slash; both are
            // split on, so a mixed path comes back with backslashes only.
            Char separator = path.IndexOf('\\') >= 0 ? '\\' : '/';
            String[] segments = path.Split(separatorArray, StringSplitOptions.None);
            var sanitizedSegments = new String[segments.Length];

            // Example: C:\Users\name\report.pdf splits into C:, Users, name and report.pdf and
            // becomes C:\Users\***\***.pdf.
            for (Int32 i = 0; i < segments.Length; i++)
            {
                String segment = segments[i];
                // Empty segments are kept so the leading double backslash of a UNC path and
                // trailing separators survive the join, e.g. \\server\share becomes \\***\***.
                if (String.IsNullOrEmpty(segment))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                if (IsDriveSegment(segment, i))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                if (KnownPathSegments.Contains(segment))
                {
                    sanitizedSegments[i] = segment;
                    continue;
                }

                Boolean isLastSegment = i == segments.Length - 1;
                sanitizedSegments[i] = isLastSegment
                    ? MaskFileSegment(segment)
                    : SegmentMask;
            }

            return String.Join(separator.ToString(), sanitizedSegments);
        }

        /// <summary>
        /// Trims and lowercases first so case variants of one address hash alike; the result is
        /// "[email:" plus 64 hex characters and "]". For a tagged local part such as name+tag, a
        /// second "[user:...]" hash of the untagged address is appended so tagged and untagged
        /// forms can be linked.
        /// </summary>
        public static String HashEmail(String email)
        {
            String normalized = email.Trim().ToLowerInvariant();
            String primaryHash = EmailHashPrefix + ComputeSha256Hex(normalized) + "]";
            String baseUser = StripPlusAlias(normalized);

            if (baseUser != null && !String.Equals(baseUser, normalized, StringComparison.Ordinal))
            {
                return primaryHash + UserHashPrefix + ComputeSha256Hex(baseUser) + "]";
            }

            return primaryHash;
        }

        private static String SanitizeStringAttribute(String key, String value)
        {
            // Rules are tried in order and the first match wins; a value that merely contains an
            // email anywhere is hashed as a whole, surrounding text included.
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
                return key.Equals("Url", StringComparison.OrdinalIgnoreCase)
                    ? SanitizeUrl(value)
                    : SanitizePath(value);
            }

            if (TitleAttributeKeys.Contains(key))
            {
                // The one fixed view name is kept verbatim; any other title is masked.
                if (key.Equals("ViewName", StringComparison.OrdinalIgnoreCase) &&
                    value.Equals(Zalsavex3dViewName, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }

                return SanitizeTitle(value);
            }

            return SanitizeText(value);
        }

        /// <summary>
        /// Never returns the title itself: only *** and, if any character is above 127, a
        /// [non-ascii] marker.
        /// </summary>
        private static String SanitizeTitle(String value)
        {
            String masked = DisplayNameMask;
            return ContainsNonAscii(value) ? masked + NonAsciiMarker : masked;
        }

        private static String SanitizeUrl(String url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return url;
            }

            if (url.StartsWith("zalsavex://", StringComparison.OrdinalIgnoreCase))
            {
                return "zalsavex://[redacted]";
            }

            // Everything from the first ? on is dropped, e.g. page?id=1 becomes
            // page[query-redacted]; a URL without ? is returned unchanged.
            Int32 queryIndex = url.IndexOf('?');
            if (queryIndex >= 0)
            {
                return url.Substring(0, queryIndex) + "[query-redacted]";
            }

            return url;
        }

        private static String ReplaceZalsavexProtocolUrls(String text)
        {
            return ZalsavexProtocolUrlRegex.Replace(text, "zalsavex://[redacted]");
        }

        private static String ReplaceEmails(String text)
        {
            return EmailRegex.Replace(text, match => HashEmail(match.Value));
        }

        private static String ReplacePaths(String text, Regex pathRegex)
        {
            return pathRegex.Replace(text, match => SanitizePath(match.Value));
        }

        /// <summary>
        /// Keeps only the extension, so report.pdf gives ***.pdf; dotIndex &gt; 0 fully masks names
        /// that start with a dot, and the upper bound fully masks names ending in a dot.
        /// </summary>
        private static String MaskFileSegment(String segment)
        {
            Int32 dotIndex = segment.LastIndexOf('.');
            if (dotIndex > 0 && dotIndex < segment.Length - 1)
            {
                String extension = segment.Substring(dotIndex);
                return SegmentMask + extension;
            }

            return SegmentMask;
        }

        /// <summary>
        /// Returns null when there is no @, when @ comes first, or when the local part has no +,
        /// which HashEmail reads as no alias; otherwise it cuts the local part at its first +, so
        /// name+a+b gives name.
        /// </summary>
        private static String StripPlusAlias(String normalizedEmail)
        {
            Int32 atIndex = normalizedEmail.IndexOf('@');
            if (atIndex <= 0)
            {
                return null;
            }

            String localPart = normalizedEmail.Substring(0, atIndex);
            Int32 plusIndex = localPart.IndexOf('+');
            if (plusIndex < 0)
            {
                return null;
            }

            return localPart.Substring(0, plusIndex) + normalizedEmail.Substring(atIndex);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256; ToHex turns the 32 bytes into 64 lowercase hex
        /// characters.
        /// </summary>
        private static String ComputeSha256Hex(String value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                Byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
                return ToHex(bytes);
            }
        }

        private static Boolean LooksLikeEmail(String value)
        {
            // IsMatch finds an email anywhere in the value, not only when the whole value is one
            // address.
            return !String.IsNullOrWhiteSpace(value) && EmailRegex.IsMatch(value);
        }

        private static Boolean ContainsNonAscii(String value)
        {
            return value.Any(c => c > 127);
        }

        private static Boolean IsDriveSegment(String segment, Int32 index)
        {
            // Only the first segment can be a drive, and only if its second character is a colon,
            // as in C:.
            return index == 0 && segment.Length >= 2 && segment[1] == ':';
        }

        private static String ToHex(Byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (Byte b in bytes)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
