/*
 * Compression formats for HTTP content: GZip or Deflate.
 */
namespace Zalsavex.Plugin.Core;

public enum HttpContentEncodingFormat
{
    GZip,
    Deflate
}
