using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Hosting
{
    /// <summary>
    /// Wraps a .NET generic host for the plugin and exposes its services and environment. It offers
    /// typed service lookup with or without a default, hosted service lookup, and a synchronous or
    /// async stop.
    /// </summary>
    public interface IPluginHost
    {

        IHost Host { get; }
        IServiceProvider Services { get; }
        IHostEnvironment Environment { get; }

        void Initialize(IHost host);

        Task StopAsync();
        void Stop();

        T GetService<T>() where T : class;
        T GetServiceOrDefault<T>() where T : class;

        IHostedService GetHostedService<T>() where T : IHostedService;
    }
}
