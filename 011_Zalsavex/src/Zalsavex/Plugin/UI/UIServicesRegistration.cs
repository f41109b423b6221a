/*
 * Registers the UI services as singletons. Every resolution shares one instance, so
 * MessageBoxFactory and every dialog it builds use the single registered MessageBoxView.
 */
using Zalsavex.Plugin.UI.Views;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.WebView;
using Zalsavex.Plugin.UI.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Zalsavex.Plugin.UI
{
    public static class UIServicesRegistration
    {
        public static IServiceCollection AddUIServices(this IServiceCollection services)
        {
            // Returns the same collection so the call can be chained. Each type is registered
            // once, so the order of registration does not change how any of them resolves.
            return services
                .AddSingleton<UIThemeProvider>()
                .AddSingleton<MessageBoxViewModel>()
                .AddSingleton<MessageBoxView>()
                .AddSingleton<MessageBoxFactory>()
                .AddSingleton<ModalsHelper>()
                .AddSingleton<NoodleAppInteractionObserver>()
                .AddSingleton<CommentEditorViewModel>()
                .AddSingleton<NoodleView>()
                .AddSingleton<CommentEditorView>()
                .AddSingleton<NoodleViewModel>()
                .AddSingleton<WebView2EnvironmentProvider>()
                .AddSingleton<WebAppUriProvider>();
        }
    }
}
