/*
 * Wraps another HttpContent so that its body is compressed with GZip or Deflate while it is being
 * written to the outgoing stream. The constructor copies every header of the wrapped content and
 * then adds a Content-Encoding value. SerializeToStreamAsync feeds the inner content through the
 * matching compression stream. Because the compressed size is not known in advance, no length is
 * reported. Disposing the wrapper also disposes the wrapped content.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// An HTTP Content that support stream-based requests.
    /// </summary>
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent originalContent;

        private readonly HttpContentEncodingFormat encodingType;

        public CompressedContent(HttpContent content, HttpContentEncodingFormat encodingType)
        {
            content.ThrowIfNull(nameof(content));
            encodingType.ThrowIfNotDefined(nameof(encodingType));

            originalContent = content;
            this.encodingType = encodingType;

            // copy the headers from the original content
            foreach (KeyValuePair<string, IEnumerable<string>> header in originalContent.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // The encoding token is the enum member name in lower case, so GZip becomes "gzip" and
            // Deflate becomes "deflate".
            Headers.ContentEncoding.Add(encodingType.ToString().ToLower());
        }

        protected override void Dispose(bool disposing)
        {
            originalContent?.Dispose();
            base.Dispose(disposing);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // Stream the content as compressed stream as it is consumed.
            Stream compressedStream = encodingType switch
            {
                HttpContentEncodingFormat.GZip =>
                    new GZipStream(stream, CompressionMode.Compress, true),
                HttpContentEncodingFormat.Deflate =>
                    new DeflateStream(stream, CompressionMode.Compress, true),
                _ =>
                    stream
            };
            // The compression streams are created with leaveOpen true, so disposing them flushes
            // the compressed trailer without closing the caller's stream. The continuation
            // disposes first and then calls GetResult, which rethrows any copy failure to whoever
            // awaits the returned task.
            return originalContent.CopyToAsync(compressedStream).ContinueWith(tsk =>
            {
                compressedStream?.Dispose();
                tsk.GetAwaiter().GetResult();
            });
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returning false tells HttpClient that the length is unknown until the content has
            // been compressed.
            length = -1;
            return false;
        }
    }
}
