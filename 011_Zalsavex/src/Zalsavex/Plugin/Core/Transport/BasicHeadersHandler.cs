using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Net;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// A delegating handler that adds the Authorization header for the current identity (if applicable) to the outgoing HTTP request,
/// as well as the currently executing application and version.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="BasicHeadersHandler" /> class.
/// </remarks>
/// <param name="pluginHostSettings">The application host settings.</param>
/// <param name="authFlow">The authentication flow.</param>
/// <param name="userCredentialsProvider">The user credentials provider.</param>
public class BasicHeadersHandler(
    PluginHostSettings pluginHostSettings,
    IAuthFlow authFlow,
    IUserCredentialsProvider userCredentialsProvider)
    : DelegatingHandler
{
    /// <summary>
    /// Shared across requests; the header value object is added to each request's Accept
    /// collection.
    /// </summary>
    private static readonly MediaTypeWithQualityHeaderValue acceptApplicationJson = new(
        MediaTypeNames.Application.Json);

    private static readonly bool enforceAuth = true;
    private const string ClientAppHeader = "X-CLIENT-APP";
    private const string ClientAppVersion = "X-CLIENT-VERSION";

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        request.Headers.Accept.Add(acceptApplicationJson);

        // The token is checked and refreshed before every request so the header carries the
        // current access token.
        if (enforceAuth)
        {
            await authFlow.CheckAndRefreshAuthToken(cancellationToken);
            // When no credentials are available the Bearer header is still set, with a null
            // parameter.
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", userCredentialsProvider.GetUserCredentials()?.AccessToken);
        }

        // Both the app and the version must be set, otherwise neither client header is sent.
        if (pluginHostSettings.App != null && pluginHostSettings.Version != null)
        {
            // A recognised ExternalIdType name is sent as its numeric byte value; any other text
            // is sent unchanged.
            var app = TryParseExternalIdType(pluginHostSettings.App, out var result)
                ? ((byte)result).ToString()
                : pluginHostSettings.App;

            request.Headers.Add(ClientAppHeader, app);
            request.Headers.Add(ClientAppVersion, pluginHostSettings.Version.ToString());
        }
        var response = await base.SendAsync(request, cancellationToken);

        return response;
    }

    /// <summary>
    /// Attempts to parse an external ID type.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="result">The result.</param>
    private static bool TryParseExternalIdType(string value, out ExternalIdType result)
    {
        result = ExternalIdType.Unknown;
        // Parsing ignores case; for null or empty input the result stays Unknown and false is
        // returned.
        return !string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out result);
    }
}
