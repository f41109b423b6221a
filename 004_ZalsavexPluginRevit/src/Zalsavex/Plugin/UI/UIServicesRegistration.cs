/*
 * Registers the UI services as singletons, so the container hands out one MessageBoxView, one
 * MessageBoxViewModel and one MessageBoxFactory, and each message box the factory builds reuses
 * that same view.
 */
using Microsoft.Extensions.DependencyInjection;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using Zalsavex.Plugin.UI.WebView;

namespace Zalsavex.Plugin.UI;

public static class UIServicesRegistration
{
    /// <summary>
    /// Returns the same collection so that calls can be chained.
    /// </summary>
    public static IServiceCollection AddUIServices(this IServiceCollection services)
    {
        return services
            .AddSingleton<UIThemeProvider>()

            // Message box
            .AddSingleton<MessageBoxViewModel>()
            .AddSingleton<MessageBoxView>()
            .AddSingleton<MessageBoxFactory>()

            .AddSingleton<ModalsHelper>()

            // WebView stuff
            .AddSingleton<NoodleAppInteractionObserver>()
            .AddSingleton<CommentEditorViewModel>()
            .AddSingleton<CommentEditorView>()
            .AddSingleton<NoodleView>()
            .AddSingleton<NoodleViewModel>()
            .AddSingleton<WebView2EnvironmentProvider>()
            .AddSingleton<WebAppUriProvider>()
        ;
    }
}
