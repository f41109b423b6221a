/*
 * Owns one data service client for a project: start it for a project id, switch to another
 * project, stop it, and dispose it asynchronously.
 */
using Almetia.DataService.Client.Enums;
using System;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core
{
    public interface IDataServiceManager : IAsyncDisposable
    {
        IDataServiceClient Client { get; }
        bool Started { get; }
        DataServiceClientState State { get; }

        Task StartAsync(long projectId);
        Task StopAsync();
        Task ChangeProjectAsync(long projectId);
    }
}
