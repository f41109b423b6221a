using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Zalsavex.Plugin.Core.Hosting;

namespace Zalsavex.Plugin.UI.WebView
{
    /// <summary>
    /// Creates the one WebView2 environment that all of the plug-in's browsers share, with its
    /// profile under the local application data folder and the host's extra browser arguments.
    /// </summary>
    public class WebView2EnvironmentProvider
    {
        private readonly PluginHostSettings pluginHostSettings;
        private readonly object syncRoot = new();
        private Task<CoreWebView2Environment> environment;

        public WebView2EnvironmentProvider(PluginHostSettings pluginHostSettings)
        {
            this.pluginHostSettings = pluginHostSettings;
        }

        /// <summary>
        /// The first call starts the creation; later calls share it. A failed creation is not kept,
        /// so the next call tries again.
        /// </summary>
        public Task<CoreWebView2Environment> GetEnvironment()
        {
            lock (syncRoot)
            {
                if (environment is null || environment.IsFaulted || environment.IsCanceled)
                {
                    environment = CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null,
                        userDataFolder: UserDataFolder,
                        options: new CoreWebView2EnvironmentOptions(pluginHostSettings.AdditionalBrowserArguments));
                }

                return environment;
            }
        }

        /// <summary>
        /// One profile per host application, e.g. ...\Zalsavex\WebView2\Rhino.
        /// </summary>
        public string UserDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zalsavex",
            "WebView2",
            pluginHostSettings.App ?? string.Empty);
    }
}
