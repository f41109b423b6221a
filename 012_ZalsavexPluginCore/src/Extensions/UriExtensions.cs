/*
 * String and Uri helpers for checking http(s) addresses, appending encoded query strings,
 * prefixing paths and comparing URIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class UriExtensions
    {
        public static bool IsHttpUri(this string uriString)
        {
            // Only absolute URIs with an http or https scheme pass; relative paths and other
            // schemes return false.
            return Uri.TryCreate(uriString, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static async Task<string> BuildUrlWithQuery(this string url, IEnumerable<KeyValuePair<string, string>> queryParameters)
        {
            // Null or empty parameters leave the url unchanged. Otherwise the pairs are
            // form-url-encoded, so ("a","1") and ("b","x y") add "?a=1&b=x+y".
            if (queryParameters != null && queryParameters.Any())
            {
                var formContent = new FormUrlEncodedContent(queryParameters);
                url = $"{url}?{await formContent.ReadAsStringAsync()}";
            }

            return url;
        }

        public static Uri WithPathPrefix(this Uri uri, string? prefix)
        {
            if (!string.IsNullOrEmpty(prefix) && !uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal))
            {
                var builder = new UriBuilder(uri)
                {
                    Path = prefix + uri.AbsolutePath
                };

                return builder.Uri;
            }

            return uri;
        }

        /// <summary>
        /// Safely compares two URI strings. Falls back to ordinal-ignore-case
        /// string comparison if either value isn't a valid absolute URI.
        /// </summary>
        public static bool UriEqual(this string a, string b)
        {
            if (!Uri.TryCreate(a, UriKind.Absolute, out var uriA) ||
                !Uri.TryCreate(b, UriKind.Absolute, out var uriB))
            {
                // fall back to ordinal-ignore-case string comparison if either value isn't a valid URI
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }

            // Uri equality, unlike the string fallback, treats equivalent forms such as a
            // different host case as equal.
            return uriA == uriB;
        }
    }
}
