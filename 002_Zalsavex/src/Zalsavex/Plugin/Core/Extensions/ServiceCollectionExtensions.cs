/*
 * Registers the core singletons on an IServiceCollection and returns that same collection for
 * chaining; a null collection is rejected.
 */
using Zalsavex.Plugin.Auth;
using Microsoft.Extensions.DependencyInjection;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.UI.SyncStatus;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers core services: authentication, logging, deprecation.
        /// </summary>
        public static IServiceCollection AddCoreServices(this IServiceCollection services)
        {
            services.ThrowIfNull(nameof(services));

            services.AddSingleton<UserCredentialsProvider>();
            // Both interfaces resolve through the concrete UserCredentialsProvider registration,
            // so all three share one instance instead of creating separate singletons.
            services.AddSingleton<IUserCredentialsProvider>(s => s.GetRequiredService<UserCredentialsProvider>());
            services.AddSingleton<IUserCredentialsService>(s => s.GetRequiredService<UserCredentialsProvider>());
            services.AddSingleton<IAuthFlow, AuthFlow>();
            services.AddSingleton<SyncStatusInfoRegistry>();
            // Registers an existing instance, so the container hands out
            // CoreLoggerFactory.Instance rather than constructing a new one.
            services.AddSingleton<ILoggerFactory>(CoreLoggerFactory.Instance);
            services.AddSingleton<DeprecationManager>();

#pragma warning disable 618
            services.AddSingleton<IDataServiceManager, DataServiceManager>();
#pragma warning restore 618

            return services;
        }
    }
}
