/*
 * URI helpers for checking http and https strings, appending form-encoded queries, prefixing paths
 * and comparing URI strings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Extensions;

public static class UriExtensions
{
    public static bool IsHttpUri(this string uriString)
    {
        // Relative strings and other schemes, such as ftp, return false.
        return Uri.TryCreate(uriString, UriKind.Absolute, out var uriResult) &&
               (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
    }
    
    public static async Task<string> BuildUrlWithQuery(this string url, IEnumerable<KeyValuePair<string, string>>? queryParameters)
    {
        if (queryParameters != null && queryParameters.Any())
        {
            // FormUrlEncodedContent escapes keys and values, so a=1 and b=x y give "a=1&b=x+y". A
            // "?" is always inserted before the pairs.
            var queryString = new FormUrlEncodedContent(queryParameters);
            url += "?" + await queryString.ReadAsStringAsync();
        }
        return url;
    }

    public static Uri WithPathPrefix(this Uri uri, string prefix)
    {
        // An empty prefix, or a path already starting with it, returns the original Uri, so
        // applying the prefix twice does not double it. The check is an ordinal string prefix, so
        // "/api" also matches "/apiv2".
        if (string.IsNullOrEmpty(prefix) || uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal))
            return uri;

        var builder = new UriBuilder(uri)
        {
            Path = prefix + uri.AbsolutePath
        };
        return builder.Uri;
    }
    
    public static bool UriEqual(string a, string b)
    {
        // Two absolute URIs compare by Uri equality. Otherwise the raw strings compare ignoring
        // case.
        if (Uri.TryCreate(a, UriKind.Absolute, out var uriA) &&
            Uri.TryCreate(b, UriKind.Absolute, out var uriB))
            return uriA == uriB;

        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
