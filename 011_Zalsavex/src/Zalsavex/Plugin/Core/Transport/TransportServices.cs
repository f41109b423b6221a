/*
 * Registers the two named HttpClients and the transport singletons with dependency injection. The
 * API client has its primary handler replaced and a header-adding handler chained on, while the S3
 * client gets neither and keeps only the shared timeout setup. Both clients read their timeout
 * from the current CorePluginOptions each time a client is created, so option changes apply to
 * later clients.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Transport;

internal static class TransportServices
{
    public const string ApiHttpClientName = "ApiHttpClient";
    public const string S3HttpClientName = "S3HttpClient";
    private const int MinimumRequestTimeout = 30;

    public static void AddTransportServices(this IServiceCollection services)
    {
        services.AddTransient<PrimaryHttpClientHandler>();
        services.AddTransient<BasicHeadersHandler>();

        services.AddHttpClient(
            ApiHttpClientName,
            ConfigureHttpClient)
            .RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler<PrimaryHttpClientHandler>()
            .AddHttpMessageHandler<BasicHeadersHandler>();

        services.AddHttpClient(S3HttpClientName, ConfigureHttpClient).RemoveAllLoggers();

        services.AddSingleton<PersistenceGrpcClientProvider>();

        services.AddSingleton<ServerTransport>();
        services.AddSingleton<ServerTransport2>();
        services.AddSingleton<ITransport, ZalsavexBackendTransport>();
        services.AddSingleton<IS3Transport, S3Transport>();

        // The metrics handler filter is matched by its type name, and only the first such
        // registration is removed, so any later matches stay registered.
        var filterDescriptor = services.FirstOrDefault(descriptor =>
            descriptor.ImplementationType?.ToString() == "Microsoft.Extensions.Http.MetricsFactoryHttpMessageHandlerFilter");

        if (filterDescriptor != null)
        {
            services.Remove(filterDescriptor);
        }
    }

    private static void ConfigureHttpClient(IServiceProvider sp, HttpClient h)
    {
        var corePluginOptionsMonitor = sp.GetRequiredService<IOptionsMonitor<CorePluginOptions>>();
        h.Timeout = GetRequestTimeout(corePluginOptionsMonitor.CurrentValue);
    }

    /// <summary>
    /// A negative setting means no timeout, and anything under 30 seconds is raised to 30. For
    /// example, 10 gives 30 s, -1 gives InfiniteTimeSpan, and 45 stays 45 s.
    /// </summary>
    private static TimeSpan GetRequestTimeout(CorePluginOptions corePluginOptions)
    {
        var requestTimeout = corePluginOptions.RequestTimeout;
        var timeoutSpan = TimeSpan.FromSeconds(requestTimeout);

        if (requestTimeout < 0)
        {
            timeoutSpan = Timeout.InfiniteTimeSpan;
        }
        else if (requestTimeout < MinimumRequestTimeout)
        {
            timeoutSpan = TimeSpan.FromSeconds(MinimumRequestTimeout);
        }

        return timeoutSpan;
    }
}
