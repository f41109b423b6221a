/*
 * Uploads a binary payload as multipart form data in a POST, using the named S3HttpClient from
 * IHttpClientFactory. Representation fields go first, then form fields. When IsZalsavex2 is set,
 * the SHA-256 checksum fields from ComputeSha256Base64 follow, and the file part always comes
 * last. A non-success response is logged with its status and body, and the original exception is
 * rethrown.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed class S3Transport : IS3Transport
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
        private readonly ILogger logger;

        public S3Transport(
            IHttpClientFactory httpClientFactory,
            IOptionsMonitor<CorePluginOptions> optionsMonitor,
            ILogger<S3Transport> logger)
        {
            this.httpClientFactory = httpClientFactory;
            this.optionsMonitor = optionsMonitor;
            this.logger = logger;
        }


        /// <summary>
        /// Fields are added in enumeration order. A key that appears in both collections becomes
        /// two separate parts with the same name.
        /// </summary>
        public async Task UploadRepresentation(string uri, IEnumerable<KeyValuePair<string, string>> representationFields, IEnumerable<KeyValuePair<string, string>> formFields, ReadOnlySequence<byte> bytes, CancellationToken cancellationToken)
        {
            using MultipartFormDataContent form = new();

            foreach (KeyValuePair<string, string> pair in representationFields)
            {
                form.Add(new StringContent(pair.Value), pair.Key);
            }

            foreach (KeyValuePair<string, string> pair in formFields)
            {
                form.Add(new StringContent(pair.Value), pair.Key);
            }

            // The checksum fields are only sent when IsZalsavex2 is on, and always before the file
            // part.
            if (optionsMonitor.CurrentValue.IsZalsavex2)
            {
                form.Add(new StringContent("SHA256"), "x-amz-checksum-algorithm");
                // The hash covers exactly the bytes that are later streamed as the file part,
                // because both read the same sequence.
                form.Add(new StringContent(ComputeSha256Base64(bytes)), "x-amz-checksum-sha256");
            }

            using var stream = bytes.AsStream();

            // Parts are written in insertion order, so every text field reaches the server before
            // the file.
            form.Add(new StreamContent(stream), "file");

            // form and stream are disposed when the method returns, which is only after PostAsync
            // has finished sending.
            HttpResponseMessage response = await httpClientFactory.CreateClient("S3HttpClient").PostAsync(uri, form, cancellationToken);

            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // The body is read inside the catch so the log carries the server's error text.
                // The bare throw keeps the original exception and its stack.
                logger.LogError(ex, "Failed to upload representation. Url: {Url} Status: {StatusCode} Response: {Response}", uri, response.StatusCode, await response.Content.ReadAsStringAsync());

                throw;
            }
        }

        // Hashes the payload per segment so no single contiguous copy is forced.
        // In the single-segment case MemoryMarshal.TryGetArray avoids allocating at all;
        // multi-segment sequences fall through to the per-segment path.
        private static string ComputeSha256Base64(ReadOnlySequence<byte> bytes)
        {
            using var sha256 = SHA256.Create();

            if (bytes.IsSingleSegment)
            {
                ReadOnlyMemory<byte> memory = bytes.First;
                byte[] hash = MemoryMarshal.TryGetArray(memory, out ArraySegment<byte> segment)
                    ? sha256.ComputeHash(segment.Array!, segment.Offset, segment.Count)
                    : sha256.ComputeHash(memory.Span.ToArray());
                return Convert.ToBase64String(hash);
            }

            foreach (ReadOnlyMemory<byte> segment in bytes)
            {
                if (MemoryMarshal.TryGetArray(segment, out ArraySegment<byte> array))
                {
                    // TransformBlock feeds each segment into one running hash, so segments of 3
                    // and 5 bytes give the same digest as those 8 bytes hashed at once.
                    sha256.TransformBlock(array.Array!, array.Offset, array.Count, null, 0);
                }
                else
                {
                    byte[] copy = segment.Span.ToArray();
                    sha256.TransformBlock(copy, 0, segment.Length, null, 0);
                }
            }
            // The empty final block completes the digest; Hash is only set after this call.
            sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // The 32-byte SHA-256 digest always encodes to 44 Base64 characters.
            return Convert.ToBase64String(sha256.Hash!);
        }
    }
}
