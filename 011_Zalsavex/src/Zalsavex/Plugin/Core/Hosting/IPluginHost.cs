using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Hosting
{
    /// <summary>
    /// Host-agnostic contract implemented by each host-specific plugin host singleton
    /// (RevitPluginHost, RhinoPluginHost, AutoCADPluginHost). Lets shared cross-host code
    /// hold a typed reference without knowing which host the process is running under.
    ///
    /// Host-specific lifecycle (e.g. RevitPluginHost.StartAsync/StopAsync with graceful
    /// shutdown) is not on this interface; hosts that need it access the concrete type.
    /// </summary>
    public interface IPluginHost
    {
        /// <summary>
        /// Host and Services exist only after BuildAndStart has run.
        /// </summary>
        IHost Host { get; }
        IServiceProvider Services { get; }

        void BuildAndStart(HostApplicationBuilder hostBuilder);
        Task StopAsync();
        void Stop();

        /// <summary>
        /// Unlike GetServiceOrDefault, this is meant for services that must be registered.
        /// </summary>
        T GetService<T>() where T : class;
        T? GetServiceOrDefault<T>() where T : class;

        IHostedService GetHostedService<T>() where T : IHostedService;
        ILogger<T> GetLogger<T>();
    }
}
