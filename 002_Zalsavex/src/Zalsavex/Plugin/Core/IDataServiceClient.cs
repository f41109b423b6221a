/*
 * Contract for a client that registers callbacks for data service notifications: objects of one
 * type modified in a project, projects created, and projects deleted, where only the id arrives.
 * Each kind has a method that removes all of its callbacks, and these take no token. StartAsync
 * and DisposeAsync start and end the client. State is nullable, and StateChanged reports new
 * values.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Almetia.DataService.Client.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core
{
    public interface IDataServiceClient
    {
        Task AddObjectsOfTypeModifiedCallbacks(long projectId, AlmetiaObjectType almetiaObjectType, Action<Almetia.Core.Serialization.Json.Model.IAlmetiaObject> action, CancellationToken cancellationToken);
        Task AddProjectCreatedCallback(Action<Project> callback, CancellationToken cancellationToken);
        Task AddProjectDeletedCallback(Action<long> callback, CancellationToken cancellationToken);
        Task RemoveAllObjectsOfTypeModifiedCallbacks(long projectId, AlmetiaObjectType almetiaObjectType);
        Task RemoveAllProjectCreatedCallbacks();
        Task RemoveAllProjectDeletedCallbacks();
        Task StartAsync(CancellationToken cancellationToken);
        Task DisposeAsync();

        DataServiceClientState? State { get; }
        event Action<DataServiceClientState> StateChanged;
    }
}
