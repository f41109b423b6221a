/*
 * Accepts only absolute URIs whose scheme is http or https; null, relative or malformed strings
 * return false.
 */
using System;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class UriExtensions
    {
        public static bool IsHttpUri(this string uriString)
        {
            if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
                return false;

            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
    }
}
