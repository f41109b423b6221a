/*
 * HttpClientHandler that requests gzip- and deflate-encoded responses and decompresses them
 * automatically.
 */
using System.Net;

namespace Zalsavex.Plugin.Core.Transport
{
    public class PrimaryHttpClientHandler : HttpClientHandler
    {
        public PrimaryHttpClientHandler()
        {
            AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
        }
    }
}
