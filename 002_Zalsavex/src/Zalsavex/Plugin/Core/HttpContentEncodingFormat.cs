/*
 * Compression formats for HTTP content: gzip or deflate.
 */
namespace Zalsavex.Plugin.Core
{
    public enum HttpContentEncodingFormat
    {
        GZip,
        Deflate
    }
}
