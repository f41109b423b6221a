using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// Compressed content
/// </summary>
/// <seealso cref="HttpContent"/>
public class CompressedContent : HttpContent
{
    /// <summary>
    /// This class owns the wrapped content and disposes it along with itself.
    /// </summary>
    private readonly HttpContent originalContent;
    private readonly HttpContentEncodingFormat encodingType;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompressedContent"/> class.
    /// </summary>
    /// <param name="content">The content.</param>
    /// <param name="encodingType">Type of the encoding.</param>
    public CompressedContent(HttpContent content, HttpContentEncodingFormat encodingType)
    {
        content.ThrowIfNull(nameof(content));
        encodingType.ThrowIfNotDefined<HttpContentEncodingFormat>(nameof(encodingType));
        originalContent = content;
        this.encodingType = encodingType;

        // Headers are copied before Content-Encoding is added, so the original content type and
        // other headers are kept.
        foreach (var header in originalContent.Headers)
        {
            Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // The enum name is lowercased to form the encoding token, for example GZip becomes "gzip".
        Headers.ContentEncoding.Add(encodingType.ToString().ToLower());
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        originalContent?.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>
    /// When overridden in a derived class, serializes the HTTP content to a stream as an asynchronous operation.
    /// </summary>
    /// <param name="stream">The target stream.</param>
    /// <param name="context">Information about the transport (channel binding token, for example). This parameter may be null.</param>
    /// <returns>
    /// Returns <see cref="T:System.Threading.Tasks.Task"></see>. The task object representing the asynchronous operation.
    /// </returns>
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        // leaveOpen keeps the transport stream open after the compressor is disposed; any other
        // defined format writes through uncompressed.
        Stream compressedStream = encodingType switch
        {
            HttpContentEncodingFormat.GZip
                => new GZipStream(stream, CompressionMode.Compress, leaveOpen: true),
            HttpContentEncodingFormat.Deflate
                => new DeflateStream(stream, CompressionMode.Compress, leaveOpen: true),
            _ => stream
        };

        // Disposing the compression stream flushes its final block. The continuation runs whether
        // the copy succeeds or fails, and the returned task passes on any copy
        // error.
        return originalContent.CopyToAsync(compressedStream)
            .ContinueWith(t => { compressedStream?.Dispose(); t.GetAwaiter().GetResult(); });
    }

    /// <summary>
    /// When overridden in a derived class, computes the length of the stream.
    /// </summary>
    /// <param name="length">The computed length of the stream.</param>
    /// <returns>
    /// Returns <see cref="T:System.Boolean"></see>. <see langword="true"/> if the length was computed; otherwise, <see langword="false"/>.
    /// </returns>
    protected override bool TryComputeLength(out long length)
    {
        // The compressed size is unknown until the body is written, so no Content-Length is given
        // and the body is sent without a known length.
        length = -1;
        return false;
    }
}
