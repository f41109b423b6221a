/*
 * Registers the core plugin services as singletons in a dependency injection container and returns
 * the same collection for chaining. Every service except BackendSwitchService is added in one
 * nested expression. BackendSwitchService is added separately afterwards.
 */
#nullable enable
using Microsoft.Extensions.DependencyInjection;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.State;
using Zalsavex.Plugin.Core.SyncStatus;

namespace Zalsavex.Plugin.Core.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCoreServices(this IServiceCollection services)
    {
        ValidationExtensions.ThrowIfNull<IServiceCollection>(services, nameof (services));
        // The nested calls run inside out, so UserCredentialsProvider is registered first and
        // ISubscriptionService last. The two credential interfaces resolve the concrete
        // UserCredentialsProvider through factories, so both share its one singleton instance
        // rather than getting separate ones. StateServices.AddState is applied partway through, to
        // the collection built so far, between SyncCoordinator and ISubscriptionService.
        ServiceCollectionServiceExtensions.AddSingleton<ISubscriptionService, SubscriptionService>(StateServices.AddState(ServiceCollectionServiceExtensions.AddSingleton<SyncCoordinator>(ServiceCollectionServiceExtensions.AddSingleton<IModelLoader, ModelLoader>(ServiceCollectionServiceExtensions.AddSingleton<IStandardLibraryService, StandardLibraryService>(ServiceCollectionServiceExtensions.AddSingleton<IProjectsService, ProjectsService>(ServiceCollectionServiceExtensions.AddSingleton<IProjectAssetsService, ProjectAssetsService>(ServiceCollectionServiceExtensions.AddSingleton<MetadataManager>(ServiceCollectionServiceExtensions.AddSingleton<IUserSettingsSyncManager, UserSettingsSyncManager>(ServiceCollectionServiceExtensions.AddSingleton<IBackendNotificationService, BackendNotificationService>(ServiceCollectionServiceExtensions.AddSingleton<DeprecationManager>(ServiceCollectionServiceExtensions.AddSingleton<SyncStatusInfoRegistry>(ServiceCollectionServiceExtensions.AddSingleton<IAuthFlow, AuthFlow>(ServiceCollectionServiceExtensions.AddSingleton<UserCredentialsProvider>(services).AddSingleton<IUserCredentialsProvider>(s => s.GetRequiredService<UserCredentialsProvider>()).AddSingleton<IUserCredentialsService>(s => s.GetRequiredService<UserCredentialsProvider>()))))))))))))));

        // Added after the whole chain, on the same collection instance that is returned.
        ServiceCollectionServiceExtensions.AddSingleton<BackendSwitchService>(services);
        return services;
    }
}
