/*
 * Registers the plugin core's services in a dependency-injection container, each as a singleton,
 * and returns the same collection so calls can chain. The credentials provider is registered once
 * as its concrete type and then forwarded to two interfaces, and AddState adds further state
 * registrations.
 */
using Microsoft.Extensions.DependencyInjection;
using Zalsavex.AccountManagement.Common;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.State;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Services.StandardLibrary;

namespace Zalsavex.Plugin.Core.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCoreServices(this IServiceCollection services)
    {
        ValidationExtensions.ThrowIfNull(services, nameof(services));

        services.AddSingleton<UserCredentialsProvider>();
        // These factories resolve the concrete registration, so both interfaces and the concrete
        // type share one instance; mapping each interface straight to UserCredentialsProvider
        // would create a separate instance per registration.
        services.AddSingleton<IUserCredentialsProvider>(s => s.GetRequiredService<UserCredentialsProvider>());
        services.AddSingleton<IUserCredentialsService>(s => s.GetRequiredService<UserCredentialsProvider>());

        services.AddSingleton<IAuthFlow, AuthFlow>();
        services.AddSingleton<SyncStatusInfoRegistry>();
        services.AddSingleton<DeprecationManager>();
        services.AddSingleton<IBackendNotificationService, BackendNotificationService>();
        services.AddSingleton<IUserSettingsSyncManager, UserSettingsSyncManager>();
        services.AddSingleton<MetadataManager>();
        services.AddSingleton<IProjectAssetsService, ProjectAssetsService>();
        services.AddSingleton<IProjectsService, ProjectsService>();
        services.AddSingleton<IStandardLibraryService, StandardLibraryService>();
        services.AddSingleton<IModelLoader, ModelLoader>();
        services.AddSingleton<SyncCoordinator>();
        services.AddState();
        services.AddSingleton<ISubscriptionService, SubscriptionService>();
        services.AddSingleton<BackendSwitchService>();

        return services;
    }
}
