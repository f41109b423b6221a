/*
 * Sends a byte payload to an S3-style upload URL as a multipart form POST. Representation fields
 * and form fields are copied in as string parts, SHA-256 checksum fields are added when
 * IsZalsavex2 is set, and the bytes go last as the "file" part. The request uses the named S3
 * client set up in TransportServices. A non-success status is logged with its response body, and
 * the original exception is then rethrown.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

using CommunityToolkit.HighPerformance;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Transport;

public sealed partial class S3Transport : IS3Transport
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly ILogger logger;

    public S3Transport(IHttpClientFactory httpClientFactory, IOptionsMonitor<CorePluginOptions> optionsMonitor, ILogger<S3Transport> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.optionsMonitor = optionsMonitor;
        this.logger = logger;
    }

    public async Task UploadRepresentation(
        string uri,
        IEnumerable<KeyValuePair<string, string>> representationFields,
        IEnumerable<KeyValuePair<string, string>> formFields,
        ReadOnlySequence<byte> bytes,
        CancellationToken cancellationToken)
    {
        using var content = new MultipartFormDataContent();

        foreach (var representationField in representationFields)
        {
            content.Add(new StringContent(representationField.Value), representationField.Key);
        }

        foreach (var formField in formFields)
        {
            content.Add(new StringContent(formField.Value), formField.Key);
        }

        // The checksum is computed over the same sequence that is sent as the file part, so both
        // must come from one unmodified bytes value.
        if (optionsMonitor.CurrentValue.IsZalsavex2)
        {
            content.Add(new StringContent("SHA256"), "x-amz-checksum-algorithm");
            content.Add(new StringContent(ComputeSha256Base64(bytes)), "x-amz-checksum-sha256");
        }

        // The file part is added after all other fields because S3 POST uploads ignore any form
        // fields that follow the file.
        using var stream = bytes.AsStream();
        content.Add(new StreamContent(stream), "file");

        var httpClient = httpClientFactory.CreateClient(TransportServices.S3HttpClientName);

        var response = await httpClient.PostAsync(uri, content, cancellationToken);

        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to upload representation. Url: {Url} Status: {StatusCode} Response: {Response}", uri, response.StatusCode, await response.Content.ReadAsStringAsync());

            ExceptionDispatchInfo.Capture(e).Throw();
        }
    }
}
