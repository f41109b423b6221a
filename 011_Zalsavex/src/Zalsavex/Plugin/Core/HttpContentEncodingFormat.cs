/*
 * Names the HTTP content compression, GZip or Deflate. GZip is the zero default.
 */
namespace Zalsavex.Plugin.Core;

public enum HttpContentEncodingFormat
{
    GZip,
    Deflate
}
