/*
 * Wraps the Almetia data service client behind IDataServiceClient. CreateDataServiceClient builds
 * the inner client with a token callback that refreshes authentication before reading the access
 * token. Every other member, including state and its change event, passes straight through to that
 * inner client. StartAsync opens the connection, the Add and Remove methods manage callbacks for
 * project and object changes, and DisposeAsync ends it.
 */
using Almetia.DataService.Client;
using Almetia.DataService.Client.Enums;
using Zalsavex.Plugin.Auth;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Logging;
using Almetia.DataService.Client.Models;

namespace Zalsavex.Plugin.Core
{
    public class DataServiceClient : IDataServiceClient
    {
        private readonly AlmetiaDataServiceClient dataServiceClient;

        /// <summary>
        /// Null when the inner client is null. The protected constructor accepts any value, so this
        /// case can occur.
        /// </summary>
        public DataServiceClientState? State
        {
            get
            {
                return dataServiceClient?.State;
            }
        }

        /// <summary>
        /// Handlers are attached to the inner client's event, so removing the same delegate
        /// detaches it there.
        /// </summary>
        public event Action<DataServiceClientState> StateChanged
        {
            add
            {
                dataServiceClient.StateChanged += value;
            }
            remove
            {
                dataServiceClient.StateChanged -= value;
            }
        }

        /// <summary>
        /// Protected, so outside code gets instances through CreateDataServiceClient or a subclass.
        /// </summary>
        protected DataServiceClient(AlmetiaDataServiceClient dataServiceClient)
        {
            this.dataServiceClient = dataServiceClient;
        }
        public static IDataServiceClient CreateDataServiceClient(string hubUri,
            IUserCredentialsProvider userCredentialsProvider,
            IAuthFlow authFlow,
            Func<CancellationToken> cancellationTokenProvider)
        {
            // The inner client calls this async callback whenever it needs a token. The auth check
            // and refresh is awaited first, so the token read afterwards is the refreshed one. If
            // no credentials are present, the callback yields null. The cancellation token is
            // fetched fresh from the provider on each call.
            var clientWithMetadataPassing = new AlmetiaDataServiceClient(hubUri,
                async () =>
                {
                    await authFlow.CheckAndRefreshAuthToken(cancellationTokenProvider());
                    return userCredentialsProvider.GetUserCredentials()?.AccessToken;
                },
                cancellationTokenProvider,
                CoreLoggerFactory.Instance.GetLogger(typeof(AlmetiaDataServiceClient)));
            // Returned as the interface, so callers see only IDataServiceClient.
            return new DataServiceClient(clientWithMetadataPassing);
        }

        /// <summary>
        /// Registers an action that receives each modified object of the given type in the given
        /// project.
        /// </summary>
        public async Task AddObjectsOfTypeModifiedCallbacks(long projectId, AlmetiaObjectType almetiaObjectType, Action<IAlmetiaObject> action, CancellationToken cancellationToken)
        {
            await dataServiceClient.AddObjectsOfTypeModifiedCallbacks(projectId, almetiaObjectType, action, cancellationToken);
        }

        public async Task AddProjectCreatedCallback(Action<Project> callback, CancellationToken cancellationToken)
        {
            await dataServiceClient.AddProjectCreatedCallback(callback, cancellationToken);
        }

        public async Task AddProjectDeletedCallback(Action<long> callback, CancellationToken cancellationToken)
        {
            await dataServiceClient.AddProjectDeletedCallback(callback, cancellationToken);
        }

        /// <summary>
        /// Removes every modified-object callback for that project and type, not just one.
        /// </summary>
        public async Task RemoveAllObjectsOfTypeModifiedCallbacks(long projectId, AlmetiaObjectType almetiaObjectType)
        {
            await dataServiceClient.RemoveAllObjectsOfTypeModifiedCallbacks(projectId, almetiaObjectType);
        }

        public async Task RemoveAllProjectCreatedCallbacks()
        {
            await dataServiceClient.RemoveAllProjectCreatedCallbacks();
        }

        public async Task RemoveAllProjectDeletedCallbacks()
        {
            await dataServiceClient.RemoveAllProjectDeletedCallbacks();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await dataServiceClient.StartAsync(cancellationToken);
        }

        public async Task DisposeAsync()
        {
            // ConfigureAwait(false) lets the rest of disposal continue on any thread instead of
            // the captured context.
            await dataServiceClient.DisposeAsync().ConfigureAwait(false);
        }
    }
}
