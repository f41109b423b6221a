/*
 * Registers the named HTTP clients and the transport singletons with the dependency injection
 * container. Both named clients get their timeout from the current core plugin options each time
 * the factory builds one. The API client also gets a custom primary handler and a header handler
 * on top of it, while the S3 client keeps the default handler. After registration, any metrics
 * handler filter registered under the listed type name is removed from the collection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Transport
{
    internal static class TransportServices
    {
        public const string ApiHttpClientName = "ApiHttpClient";
        public const string S3HttpClientName = "S3HttpClient";

        /// <summary>
        /// In seconds; positive settings below this are raised to it.
        /// </summary>
        private const int MinimumRequestTimeout = 30;

        public static void AddTransportServices(this IServiceCollection services)
        {
            services.AddTransient<PrimaryHttpClientHandler>();
            services.AddTransient<BasicHeadersHandler>();

            services.AddHttpClient(ApiHttpClientName, ConfigureHttpClient)
                    .RemoveAllLoggers()
                    .ConfigurePrimaryHttpMessageHandler<PrimaryHttpClientHandler>()
                    .AddHttpMessageHandler<BasicHeadersHandler>();

            services.AddHttpClient(S3HttpClientName, ConfigureHttpClient)
                    .RemoveAllLoggers();

            services.AddSingleton<PersistenceGrpcClientProvider>();
            services.AddSingleton<ServerTransport>();
            services.AddSingleton<ServerTransport2>();
            services.AddSingleton<ITransport, ZalsavexBackendTransport>();
            services.AddSingleton<IS3Transport, S3Transport>();

            // Matched by the implementation type's full name as a string; if no descriptor
            // matches, nothing is removed.
            var httpClientMetricsFilter = services.FirstOrDefault(descriptor => descriptor.ImplementationType?.ToString() == "Microsoft.Extensions.Http.MetricsFactoryHttpMessageHandlerFilter");
            if (httpClientMetricsFilter != null)
            {
                services.Remove(httpClientMetricsFilter);
            }
        }

        private static void ConfigureHttpClient(IServiceProvider sp, HttpClient h)
        {
            var options = sp.GetRequiredService<IOptionsMonitor<CorePluginOptions>>();
            // Read from CurrentValue at client creation, so clients built after an options change
            // pick up the new timeout.
            h.Timeout = GetRequestTimeout(options.CurrentValue);
        }

        /// <summary>
        /// Worked cases: RequestTimeout -5 gives an infinite timeout, 10 gives 30 seconds, 0 gives
        /// 30 seconds, and 45 stays 45 seconds.
        /// </summary>
        private static TimeSpan GetRequestTimeout(CorePluginOptions corePluginOptions)
        {
            var requestTimeoutSeconds = corePluginOptions.RequestTimeout;
            var timeout = TimeSpan.FromSeconds(requestTimeoutSeconds);
            if (requestTimeoutSeconds < 0)
            {
                timeout = Timeout.InfiniteTimeSpan;
            }
            else if (requestTimeoutSeconds < MinimumRequestTimeout)
            {
                timeout = TimeSpan.FromSeconds(MinimumRequestTimeout);
            }

            return timeout;
        }
    }
}
