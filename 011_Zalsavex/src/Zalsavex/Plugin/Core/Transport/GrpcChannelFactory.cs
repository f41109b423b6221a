using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using static Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// Builds gRPC channels that attach the current bearer token to every call and keep connections
/// alive.
/// </summary>
internal static class GrpcChannelFactory
{
    /// <summary>
    /// Gets the max allowed timeout for grpc handler
    /// </summary>
    private static readonly TimeSpan GrpcHandlerMaxTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Creates a channel that can be used to call a grpc endpoint. This is the preferred way to create channels
    /// see <see cref="https://learn.microsoft.com/en-us/aspnet/core/grpc/clientfactory?view=aspnetcore-8.0"/>
    /// </summary>
    /// <param name="serviceProvider">The service provider that will be used to resolve dependencies.</param>
    /// <param name="grpcAddress">The grpc address where grpc server is hosted</param>
    public static GrpcChannel Create(IServiceProvider serviceProvider, string grpcAddress)
    {
        grpcAddress.ThrowIfNullOrWhiteSpace(nameof(grpcAddress));
        var authFlow = serviceProvider.GetRequiredService<IAuthFlow>();
        var userCredentialsProvider = serviceProvider.GetRequiredService<IUserCredentialsProvider>();

        // The token is refreshed on each call; the metadata entry is left out when no token is
        // available rather than sending an empty Bearer value.
        var interceptor = CallCredentials.FromInterceptor(async (context, metadata) =>
        {
            await authFlow.CheckAndRefreshAuthToken(context.CancellationToken).ConfigureAwait(false);

            var authToken = userCredentialsProvider.GetUserCredentials()?.AccessToken;

            if (!string.IsNullOrEmpty(authToken))
            {
                metadata.Add("Authorization", $"Bearer {authToken}");
            }
        });

        if (!Uri.TryCreate(grpcAddress, UriKind.Absolute, out Uri uri))
        {
            throw new ArgumentException($"'{grpcAddress}' is not a valid absolute URI.", nameof(grpcAddress));
        }


        var pathPrefix = uri.AbsolutePath.TrimEnd('/');
        var baseAddress = pathPrefix.Length > 0 ? uri.GetLeftPart(UriPartial.Authority) : grpcAddress;

        var isHttps = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        // Plain http still needs call credentials, which is why
        // UnsafeUseInsecureChannelCallCredentials is set for non-https addresses.
        var credentials = isHttps
            ? ChannelCredentials.Create(ChannelCredentials.SecureSsl, interceptor)
            : ChannelCredentials.Create(ChannelCredentials.Insecure, interceptor);

        var options = new GrpcChannelOptions
        {
            MaxReceiveMessageSize = null,
            MaxSendMessageSize = null,
            HttpHandler = CreateHttpHandler(pathPrefix),
            DisposeHttpClient = true,
            Credentials = credentials,
            UnsafeUseInsecureChannelCallCredentials = !isHttps
        };

        return GrpcChannel.ForAddress(baseAddress, options);
    }

    /// <summary>
    /// Creates a new PersistenceClient instance
    /// </summary>
    /// <param name="channel">The channel that will be used to call the grpc endpoint</param>
    public static PersistenceClient CreatePersistenceClient(GrpcChannel channel)
    {
        channel.ThrowIfNull(nameof(channel));

        return new PersistenceClient(channel);
    }

    /// <summary>
    /// Creates the HTTP handler configured for gRPC keep-alive semantics.
    /// </summary>
    /// <param name="pathPrefix">Optional absolute path prefix applied to every gRPC call (e.g. /zalsavex).</param>
    private static HttpMessageHandler CreateHttpHandler(string pathPrefix)
    {
        // The keep-alive handler sits innermost, so the path prefix is applied before the request
        // reaches it.
        var handler = CreateKeepAliveHandler();
        return pathPrefix.Length <= 0
            ? handler
            : new PathPrefixHandler(pathPrefix, handler);
    }

    /// <summary>
    /// Builds the most capable HTTP/2 handler when running on Windows and falls back to the default handler otherwise.
    /// </summary>
    private static HttpMessageHandler CreateKeepAliveHandler()
    {
        try
        {
            // Infinite handler timeouts leave deadlines to gRPC call options, so long-running
            // streams are not cut off by the handler.
            return new WinHttpHandler
            {
                SendTimeout = GrpcHandlerMaxTimeout,
                ReceiveHeadersTimeout = GrpcHandlerMaxTimeout,
                ReceiveDataTimeout = GrpcHandlerMaxTimeout,
                TcpKeepAliveEnabled = true,
                TcpKeepAliveTime = TimeSpan.FromSeconds(30),
                TcpKeepAliveInterval = TimeSpan.FromSeconds(10),
                EnableMultipleHttp2Connections = true
            };
        }
        catch
        {
            // Used when WinHttpHandler cannot be constructed; this handler has none of the
            // keep-alive settings above.
            return new HttpClientHandler();
        }
    }
}
