using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;

namespace Zalsavex.Plugin.Core.Extensions;

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// The response body as text.
    /// </summary>
    public static async Task<string> ParseResponse(this HttpResponseMessage response)
    {
        response.ThrowIfNull(nameof(response));
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the response when its status is a success; otherwise logs the status and body and
    /// throws an <see cref="HttpStatusRequestException"/> that carries the status code.
    /// </summary>
    public static async Task<HttpResponseMessage> EnsureSuccessStatusCode(this HttpResponseMessage response, ILogger logger)
    {
        response.ThrowIfNull(nameof(response));
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var body = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var request = response.RequestMessage;
        logger?.LogWarning(
            "Request {Method} {Uri} failed with {StatusCode}: {Body}",
            request?.Method, request?.RequestUri, (int)response.StatusCode, body);

        throw new HttpStatusRequestException(
            $"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).",
            response.StatusCode);
    }
}

public static class TaskTransformExtensions
{
    /// <summary>
    /// Awaits the task and maps its result.
    /// </summary>
    public static async Task<TResult> TransformAsync<T, TResult>(this Task<T> task, Func<T, TResult> transform)
    {
        task.ThrowIfNull(nameof(task));
        transform.ThrowIfNull(nameof(transform));
        return transform(await task.ConfigureAwait(false));
    }
}
