using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlmetiaObjectType = Almetia.Core.Model.AlmetiaObjectType;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Model;
using Almetia.DataService.Client.Enums;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Almetia.DataService.Client
{
    /// <summary>
    /// Client for handling the connection to the ALMETIA Data Service.
    /// </summary>
    public sealed class AlmetiaDataServiceClient : IAsyncDisposable
    {
        #region fields

        private readonly HubConnection _hubConnection;
        private readonly ObjectTypesOfProjectsModifiedEvents _objectTypesOfProjectsEventCallbacks;
        private readonly ArtifactOfProjectCreatedEvents _artifactCreatedEventCallbacks;
        private readonly ChangesetOfProjectCreatedEvents _changesetCreatedEventCallbacks;
        private readonly ProjectCreatedEvents _projectCreatedEventCallbacks;
        private readonly ProjectResetEvents _projectResetEventCallbacks;
        private readonly ProjectDeletedEvents _projectDeletedEventCallbacks;
        private readonly Func<CancellationToken> _cancellationTokenProvider;
        private readonly ILogger? _logger;
        private DataServiceClientState _state;

        #endregion

        #region indexed event callbacks

        /// <summary>
        /// These are named subclasses of the generic collections. They keep the field types short
        /// while still passing as the generic dictionary and list parameters below.
        /// </summary>
        private sealed class ObjectTypesOfProjectsModifiedEvents :
            Dictionary<long, Dictionary<AlmetiaObjectType, IList<Action<IAlmetiaObject>>>>;

        private sealed class ArtifactOfProjectCreatedEvents : Dictionary<long, IList<Action<ArtifactWithRepresentation>>>;

        private sealed class ChangesetOfProjectCreatedEvents : Dictionary<long, IList<Action<ChangesetMetadata>>>;

        /// <summary>
        /// Global events hold a plain list, because they take no project key.
        /// </summary>
        private sealed class ProjectCreatedEvents : List<Action<Project>>;

        private sealed class ProjectResetEvents : Dictionary<long, IList<Action<Guid>>>;
        private sealed class ProjectDeletedEvents : List<Action<long>>;

        #endregion

        #region state management

        /// <summary>
        /// Client state, providing updates on the state of the client connection to the ALMETIA Data Service.
        /// </summary>
        public DataServiceClientState State
        {
            get => _state;
            private set
            {
                // The StateChanged event fires only on a real change, so setting the same state
                // twice raises it once.
                if (_state != value)
                {
                    _state = value;
                    // It is invoked on whichever thread sets the state, including SignalR's
                    // callback threads.
                    StateChanged?.Invoke(_state);
                }
            }
        }

        /// <summary>
        /// Callback action fired whenever the connection state changes.
        /// </summary>
        public event Action<DataServiceClientState>? StateChanged;

        #endregion

        #region constructors

        /// <summary>
        /// Constructor accepting an AlmetiaDataServiceHubUrl and ILogger.
        /// </summary>
        public AlmetiaDataServiceClient(
            string almetiaDataServiceHubUrl,
            Func<Task<string?>> accessTokenProvider,
            Func<CancellationToken> cancellationTokenProvider,
            ILogger? logger = null)
        {
            _cancellationTokenProvider = cancellationTokenProvider;
            _logger = logger;

            // Create the event callback containers
            _objectTypesOfProjectsEventCallbacks = new ObjectTypesOfProjectsModifiedEvents();
            _artifactCreatedEventCallbacks = new ArtifactOfProjectCreatedEvents();
            _changesetCreatedEventCallbacks = new ChangesetOfProjectCreatedEvents();
            _projectCreatedEventCallbacks = new ProjectCreatedEvents();
            _projectResetEventCallbacks = new ProjectResetEvents();
            _projectDeletedEventCallbacks = new ProjectDeletedEvents();

            // Build the connection object
            _hubConnection = new HubConnectionBuilder()
                .WithUrl(almetiaDataServiceHubUrl, options =>
                {
                    options.AccessTokenProvider = accessTokenProvider;
                    // Skipping negotiation is only allowed with the WebSockets transport, so these
                    // two settings must stay together.
                    options.SkipNegotiation = true;
                    options.Transports = HttpTransportType.WebSockets;
                })
                .AddJsonProtocol(builder =>
                {
                    AlmetiaJsonSerializerOptions.ApplyClientJsonSerializerOptions(builder.PayloadSerializerOptions);
                })
                .WithAutomaticReconnect(new AlmetiaRetryPolicy())
                .Build();

            // Configure additional connection settings
            _hubConnection.ServerTimeout = TimeSpan.FromMinutes(2);
            // The keep-alive interval must stay well below the server timeout. Here a 15-second
            // ping against a 2-minute timeout allows several missed pings before the connection is
            // dropped.
            _hubConnection.KeepAliveInterval = TimeSpan.FromSeconds(15);
            _hubConnection.HandshakeTimeout = TimeSpan.FromMinutes(1);

            // Subscribe to connection events
            _hubConnection.Closed += OnClosed;
            _hubConnection.Reconnecting += OnReconnecting;
            _hubConnection.Reconnected += OnReconnected;

            // Configure incoming event bindings
            ConfigureEventBindings();

            // The constructor does not connect. StartAsync must be called before any Add method,
            // because the Add methods call the server.
            logger?.LogInformation("Data service client is configured.");
        }

        /// <summary>
        /// Constructor accepting an AlmetiaDataServiceHubUrl and ILogger.
        /// </summary>
        public AlmetiaDataServiceClient(string almetiaDataServiceHubUrl, ILogger? logger = null) : this(
            almetiaDataServiceHubUrl,
            () =>
            {
                // Default token procider that always returns null
                return Task.FromResult<string?>(null);
            },
            () =>
            {
                // Default cancellation token provider
                return CancellationToken.None;
            },
            logger)
        {
        }

        #endregion

        #region start/stop

        /// <summary>
        /// Asynchronously disposes the instance.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Remove signalR connection events
            _hubConnection.Closed -= OnClosed;
            // The handlers are detached before disposing, so the close caused by disposal does not
            // overwrite the final Disconnected state set below.
            _hubConnection.Reconnecting -= OnReconnecting;
            _hubConnection.Reconnected -= OnReconnected;

            // Dispose the hub connection
            await _hubConnection.DisposeAsync().ConfigureAwait(false);

            _logger?.LogInformation("The connection is disposed.");
            State = DataServiceClientState.Disconnected;
        }

        /// <summary>
        /// Starts the SignalR connection.
        /// </summary>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> that waits until the connection is started.</returns>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            if (State == DataServiceClientState.Connected)
            {
                _logger?.LogWarning("Connection is already started.");
                return;
            }

            // Returns without waiting. The caller sees this method finish while the connection is
            // still reconnecting.
            if (State == DataServiceClientState.Reconnecting)
            {
                _logger?.LogWarning("Connection is already reconnecting. Waiting for reconnection to complete.");
                return;
            }

            _logger?.LogInformation("Starting the connection...");
            // If StartAsync throws, State keeps its earlier value.
            await _hubConnection.StartAsync(cancellationToken).ConfigureAwait(false);
            _logger?.LogInformation("The connection is started.");

            State = DataServiceClientState.Connected;

            // A new connection holds no server-side subscriptions, so existing local callbacks
            // are subscribed again.
            await ResubscribeEvents(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the SignalR connection.
        /// </summary>
        /// <returns>A <see cref="Task"/> that waits until the connection is stopped.</returns>
        public async Task StopAsync()
        {
            // Stopping from ConnectionClosed or Reconnecting still calls the hub.
            if (State == DataServiceClientState.Disconnected)
            {
                _logger?.LogWarning("Connection is already stopped.");
                return;
            }

            _logger?.LogInformation("Stopping the connection...");
            await _hubConnection.StopAsync().ConfigureAwait(false);

            _logger?.LogInformation("The connection is stopped.");
            State = DataServiceClientState.Disconnected;
        }

        #endregion

        #region event actions

        /// <summary>
        /// Adds a callback to handle updates to almetia objects of <paramref name="objectType"/> in project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        /// <param name="objectType">The ALMETIA object type.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddObjectsOfTypeModifiedCallbacks(
            long projectId,
            AlmetiaObjectType objectType,
            Action<IAlmetiaObject> callback,
            CancellationToken cancellationToken)
        {
            return SubscribeProjectAndObjectTypeLevelCallback(
                projectId,
                objectType,
                callback,
                "SubscribeToObjectsOfTypeModified",
                _objectTypesOfProjectsEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for updates to almetia objects of <paramref name="objectType"/> in project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        /// <param name="objectType">The ALMETIA object type.</param>
        public Task RemoveAllObjectsOfTypeModifiedCallbacks(
            long projectId,
            AlmetiaObjectType objectType)
        {
            return UnsubscribeAllProjectAndObjectTypeLevelCallbacks(
                projectId,
                objectType,
                "UnsubscribeFromObjectsOfTypeModified",
                _objectTypesOfProjectsEventCallbacks);
        }

        /// <summary>
        /// Adds a callback to handle <see cref="ArtifactWithRepresentation"/> create events for project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddArtifactCreatedCallback(
            long projectId,
            Action<ArtifactWithRepresentation> callback,
            CancellationToken cancellationToken)
        {
            return SubscribeProjectLevelCallback(
                projectId,
                callback,
                "SubscribeToArtifactCreated",
                _artifactCreatedEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for <see cref="ArtifactWithRepresentation"/> create events of project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        public Task RemoveAllArtifactCreatedCallback(long projectId)
        {
            return UnsubscribeAllProjectLevelCallbacks(
                projectId,
                "UnsubscribeFromArtifactCreated",
                _artifactCreatedEventCallbacks);
        }

        /// <summary>
        /// Adds a callback to handle <see cref="ChangesetMetadata"/> create events of project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddChangesetCreatedCallback(
            long projectId,
            Action<ChangesetMetadata> callback,
            CancellationToken cancellationToken)
        {
            return SubscribeProjectLevelCallback(
                projectId,
                callback,
                "SubscribeToChangesetUpdates",
                _changesetCreatedEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for <see cref="ChangesetMetadata"/> create events of project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        public Task RemoveAllChangesetCreatedCallbacks(long projectId)
        {
            return UnsubscribeAllProjectLevelCallbacks(
                projectId,
                "UnsubscribeFromChangesetUpdates",
                _changesetCreatedEventCallbacks);
        }

        /// <summary>
        /// Adds a callback to handle <see cref="Project"/> create events.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddProjectCreatedCallback(Action<Project> callback, CancellationToken cancellationToken)
        {
            return SubscribeGlobalCallback(
                callback,
                "SubscribeToProjectCreationUpdates",
                _projectCreatedEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for <see cref="Project"/> create events.
        /// </summary>
        public Task RemoveAllProjectCreatedCallbacks()
        {
            return UnsubscribeAllGlobalCallback("UnsubscribeFromProjectCreationUpdates", _projectCreatedEventCallbacks);
        }

        /// <summary>
        /// Adds a callback to handle reset events of project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddProjectResetCallback(long projectId, Action<Guid> callback, CancellationToken cancellationToken)
        {
            return SubscribeProjectLevelCallback(
                projectId,
                callback,
                "SubscribeToProjectResetUpdates",
                _projectResetEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for reset events of project <paramref name="projectId"/>.
        /// </summary>
        /// <param name="projectId">The project Id.</param>
        public Task RemoveAllProjectResetCallbacks(long projectId)
        {
            return UnsubscribeAllProjectLevelCallbacks(
                projectId,
                "UnsubscribeFromProjectResetUpdates",
                _projectResetEventCallbacks);
        }

        /// <summary>
        /// Adds a callback to handle <see cref="Project"/> deleted events.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public Task AddProjectDeletedCallback(Action<long> callback, CancellationToken cancellationToken)
        {
            return SubscribeGlobalCallback(
                callback,
                "SubscribeToProjectDeletionUpdates",
                _projectDeletedEventCallbacks,
                cancellationToken);
        }

        /// <summary>
        /// Removes all callbacks for <see cref="Project"/> deleted events.
        /// </summary>
        public Task RemoveAllProjectDeletedCallbacks()
        {
            return UnsubscribeAllGlobalCallback("UnsubscribeFromProjectDeletionUpdates", _projectDeletedEventCallbacks);
        }

        #endregion

        #region event subscription handlers

        /// <summary>
        /// A null exception means a normal close. A non-null one means the connection was lost, and
        /// reconnect attempts ran out or were not made.
        /// </summary>
        private Task OnClosed(Exception? e)
        {
            if (e == null)
            {
                _logger?.LogInformation("Connection is closed by either the client or server.");
                State = DataServiceClientState.ConnectionClosed;
            }
            else
            {
                _logger?.LogWarning(e, "Connection is closed with exception.");
                State = DataServiceClientState.ConnectionClosedError;
            }

            return Task.CompletedTask;
        }

        private Task OnReconnecting(Exception? e)
        {
            _logger?.LogWarning(e, "Reconnecting...");
            State = DataServiceClientState.Reconnecting;

            return Task.CompletedTask;
        }

        /// <summary>
        /// The automatic reconnect keeps the hub's handler registrations, but server-side group
        /// subscriptions are restored separately below.
        /// </summary>
        private Task OnReconnected(string? connectionId)
        {
            _logger?.LogInformation("Data service client is reconnected.");

            try
            {
                // Update state
                State = DataServiceClientState.Connected;

                // Launch event resubscription in the background without blocking the handler
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The cancellation token is fetched fresh on each reconnect, so the
                        // provider can hand out a token tied to the current lifetime of the
                        // caller.
                        await ResubscribeEvents(_cancellationTokenProvider());
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to resubscribe events after reconnection.");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during reconnection process.");
                // State is set to Connected here as well, so a failure while starting the
                // background task does not leave the client reporting Reconnecting.
                State = DataServiceClientState.Connected;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Binds incoming events to local invoking logic.
        /// </summary>
        private void ConfigureEventBindings()
        {
            // The object type comes from the payload itself, cast to the enum. The callback set is
            // chosen from the project id together with the object's own type.
            _hubConnection.On<long, IAlmetiaObject>(
                "ObjectsOfTypeUpdates",
                (projectId, almetiaObject) =>
                    HandleProjectAndObjectTypeLevelEvent(
                        projectId,
                        (AlmetiaObjectType)almetiaObject.AlmetiaObjectType,
                        almetiaObject,
                        _objectTypesOfProjectsEventCallbacks));

            _hubConnection.On<long, ArtifactWithRepresentation>(
                "ArtifactCreated",
                (projectId, artifact) =>
                    HandleProjectLevelEvent(projectId, artifact, _artifactCreatedEventCallbacks));

            _hubConnection.On<long, ChangesetMetadata>(
                "ChangesetCreated",
                (projectId, changeset) =>
                    HandleProjectLevelEvent(projectId, changeset, _changesetCreatedEventCallbacks));

            _hubConnection.On<Project>("ProjectCreated",
                project => HandleEvent(project, _projectCreatedEventCallbacks));

            _hubConnection.On<long, Guid>("ProjectReset",
                (projectId, changesetGuid) => HandleProjectLevelEvent(projectId, changesetGuid, _projectResetEventCallbacks));

            _hubConnection.On<long>("ProjectDeleted",
                projectId => HandleEvent(projectId, _projectDeletedEventCallbacks));
        }

        private static void HandleProjectAndObjectTypeLevelEvent<T>(
            long projectId,
            AlmetiaObjectType objectType,
            T callbackData,
            Dictionary<long, Dictionary<AlmetiaObjectType, IList<Action<T>>>> projectCallbacks)
        {
            // Events for projects or types with no local entry are dropped without notice.
            if (projectCallbacks.TryGetValue(projectId, out var almetiaObjectTypeCallbacks) &&
                almetiaObjectTypeCallbacks.TryGetValue(objectType, out var callbacks))
            {
                HandleEvent(callbackData, callbacks);
            }
        }

        private static void HandleProjectLevelEvent<T>(
            long projectId,
            T callbackData,
            Dictionary<long, IList<Action<T>>> callbacks)
        {
            if (callbacks.TryGetValue(projectId, out var projectCallbacks))
            {
                HandleEvent(callbackData, projectCallbacks);
            }
        }

        /// <summary>
        /// Callbacks run in the order they were added, on the hub's receive path. An exception
        /// thrown by one callback skips the rest. The lists are also changed by the subscribe
        /// methods while a handler runs here, and no lock is taken.
        /// </summary>
        private static void HandleEvent<T>(T callbackData, IList<Action<T>> subscribedCallbacks)
        {
            foreach (var callback in subscribedCallbacks)
            {
                callback(callbackData);
            }
        }

        #endregion

        #region event callback handling

        // Add a project and object type level event callback
        private async Task SubscribeProjectAndObjectTypeLevelCallback<T>(
            long projectId,
            AlmetiaObjectType objectType,
            Action<T> callback,
            string subscribeServerSideEventName,
            Dictionary<long, Dictionary<AlmetiaObjectType, IList<Action<T>>>> callbacks,
            CancellationToken cancellationToken)
        {
            if (!callbacks.TryGetValue(projectId, out var objectTypeCallbacks))
            {
                objectTypeCallbacks = new Dictionary<AlmetiaObjectType, IList<Action<T>>>();
                callbacks.Add(projectId, objectTypeCallbacks);
            }

            if (objectTypeCallbacks.TryGetValue(objectType, out var objectTypeProjectCallbacks))
            {
                objectTypeProjectCallbacks.Add(callback);
            }
            else
            {
                // The list is stored before the server call so that events arriving during the
                // call already find their callback.
                objectTypeCallbacks.Add(objectType, new List<Action<T>> { callback });
                // The server is asked to subscribe only when the first callback for this project
                // and object type is added. Later callbacks for the same pair only join the local
                // list. If InvokeAsync fails, the local entry is removed again, so a later call
                // subscribes on the server.
                try
                {
                    await _hubConnection.InvokeAsync(subscribeServerSideEventName, projectId, objectType, cancellationToken);
                }
                catch
                {
                    objectTypeCallbacks.Remove(objectType);
                    throw;
                }
            }
        }

        // Remove all project and object type level callbacks
        private async Task UnsubscribeAllProjectAndObjectTypeLevelCallbacks<T>(
            long projectId,
            AlmetiaObjectType objectType,
            string unsubscribeServerSideEventName,
            Dictionary<long, Dictionary<AlmetiaObjectType, IList<Action<T>>>> callbacks)
        {
            if (!callbacks.TryGetValue(projectId, out var objectTypeCallbacks))
            {
                // Calling remove without an earlier add throws before the server is contacted.
                throw new ArgumentException($"Not subscribed to subscribedCallbacks for project {projectId}");
            }

            if (!objectTypeCallbacks.ContainsKey(objectType))
            {
                throw new ArgumentException($"Not subscribed to subscribedCallbacks for {nameof(objectType)} {objectType}");
            }

            // Only the object type entry is removed. The project entry stays, even when empty, and
            // ResubscribeEvents filters it out.
            objectTypeCallbacks.Remove(objectType);

            // Unlike subscribe, no cancellation token is passed, so the server call cannot be
            // cancelled by the caller.
            await _hubConnection.InvokeAsync(unsubscribeServerSideEventName, projectId, objectType);
        }

        // Add a project level event callback
        private async Task SubscribeProjectLevelCallback<T>(
            long projectId,
            Action<T> callback,
            string subscribeServerSideEventName,
            Dictionary<long, IList<Action<T>>> callbacks,
            CancellationToken cancellationToken)
        {
            if (callbacks.TryGetValue(projectId, out var projectCallbacks))
            {
                projectCallbacks.Add(callback);
            }
            else
            {
                callbacks.Add(projectId, new List<Action<T>> { callback });
                // Same rule as for object types: only the first callback per project triggers a
                // server subscription, and a failed call removes the local entry again.
                try
                {
                    await _hubConnection.InvokeAsync(subscribeServerSideEventName, projectId, cancellationToken);
                }
                catch
                {
                    callbacks.Remove(projectId);
                    throw;
                }
            }
        }

        // Remove all project level callbacks
        private async Task UnsubscribeAllProjectLevelCallbacks<T>(
            long projectId,
            string unsubscribeServerSideEventName,
            Dictionary<long, IList<Action<T>>> callbacks)
        {
            if (!callbacks.ContainsKey(projectId))
            {
                throw new ArgumentException($"Not subscribed to subscribedCallbacks for project {projectId}");
            }

            // The local callbacks are dropped before the server call. If the call fails, they are
            // already gone and the server may still be sending events.
            callbacks.Remove(projectId);

            await _hubConnection.InvokeAsync(unsubscribeServerSideEventName, projectId);
        }

        // Add a global event callback
        private async Task SubscribeGlobalCallback<T>(
            Action<T> callback,
            string subscribeServerSideEventName,
            IList<Action<T>> callbacks,
            CancellationToken cancellationToken)
        {
            // Global callbacks call the server on every add, not only on the first one. Adding the
            // same delegate twice invokes it twice per event.
            callbacks.Add(callback);
            await _hubConnection.InvokeAsync(subscribeServerSideEventName, cancellationToken);
        }

        // Remove all global callbacks
        private async Task UnsubscribeAllGlobalCallback<T>(
            string unsubscribeServerSideEventName,
            IList<Action<T>> callbacks)
        {
            // Clears the list even when it is already empty, and still calls the server, so
            // removing with nothing subscribed does not throw.
            callbacks.Clear();
            await _hubConnection.InvokeAsync(unsubscribeServerSideEventName);
        }

        #endregion

        #region reconnection handling

        /// <summary>
        /// Resubscribes to events after reconnection
        /// </summary>
        private async Task ResubscribeEvents(CancellationToken cancellationToken)
        {
            _logger?.LogInformation("Resubscribing events...");

            try
            {
                // One 60-second budget covers the whole resubscription pass, not each call. If the
                // server is slow with many projects, the later subscriptions can be cancelled
                // while the earlier ones have already been restored.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // Cancels when either the caller's token or the 60-second timeout fires. It is
                // disposed in the inner finally, so it must outlive every retry closure below.
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

                // Runs one server call up to maxRetries times. The waits between tries are 1 s,
                // then 2 s, and so on, doubling each time. With the default of 3 tries, a call
                // that keeps failing waits 1 s and 2 s and then throws on the third failure. The
                // exception filter lets that last failure pass out of the catch instead of being
                // swallowed. A maxRetries of 0 or less skips the loop and throws at once.
                async Task RetryWithBackoff(Func<Task> subscriptionAction, string operationName, int maxRetries = 3)
                {
                    var delay = TimeSpan.FromSeconds(1);
                    for (int i = 0; i < maxRetries; i++)
                    {
                        try
                        {
                            await subscriptionAction();
                            return; // Success
                        }
                        catch (Exception ex) when (i < maxRetries - 1)
                        {
                            // Attempts are counted from 1 here. With the defaults, the log reads
                            // "attempt 1 of 3" and "attempt 2 of 3", and the third failure is
                            // never logged here. It ends up in the outer catch.
                            _logger?.LogWarning(ex, $"Failed to {operationName}, attempt {i+1} of {maxRetries}");
                            // The delay is not linked to the cancellation token, so a cancel or
                            // timeout only takes effect at the next call into the hub.
                            await Task.Delay(delay);
                            delay = TimeSpan.FromTicks(delay.Ticks * 2); // exponential backoff
                        }
                    }
                    // If we get here, we've exhausted our retries
                    throw new Exception($"Failed to {operationName} after {maxRetries} attempts");
                }

                // The order below follows the callback containers one by one. The first
                // subscription that runs out of retries stops the whole pass, and every container
                // after it stays unsubscribed on the server.
                try
                {
                    // resubscribe changeset created callbacks
                    foreach (var pToC in _changesetCreatedEventCallbacks.Where(pToC => pToC.Value.Any()))
                    {
                        await RetryWithBackoff(() =>
                            _hubConnection.InvokeAsync(
                                "SubscribeToChangesetUpdates",
                                pToC.Key, linkedCts.Token),
                            $"subscribe to changeset updates for project {pToC.Key}");
                    }

                    // resubscribe artifact created callbacks
                    foreach (var pToC in _artifactCreatedEventCallbacks.Where(pToC => pToC.Value.Any()))
                    {
                        await RetryWithBackoff(() =>
                            _hubConnection.InvokeAsync(
                                "SubscribeToArtifactCreated",
                                pToC.Key, linkedCts.Token),
                            $"subscribe to artifact created updates for project {pToC.Key}");
                    }

                    // resubscribe project and object type level callbacks
                    foreach (var pToC in _objectTypesOfProjectsEventCallbacks
                                 .Where(pToC => pToC.Value.Count != 0))
                    {
                        foreach (var kv in pToC.Value)
                        {
                            await RetryWithBackoff(() =>
                                _hubConnection.InvokeAsync(
                                    "SubscribeToObjectsOfTypeModified",
                                    pToC.Key, kv.Key, linkedCts.Token),
                                $"subscribe to object type updates for project {pToC.Key} and type {kv.Key}");
                        }
                    }

                    // resubscribe project creation callbacks
                    if (_projectCreatedEventCallbacks.Any())
                    {
                        await RetryWithBackoff(() =>
                            _hubConnection.InvokeAsync(
                                "SubscribeToProjectCreationUpdates",
                                linkedCts.Token),
                            "subscribe to project creation updates");
                    }

                    // resubscribe project deletion callbacks
                    if (_projectDeletedEventCallbacks.Any())
                    {
                        await RetryWithBackoff(() =>
                            _hubConnection.InvokeAsync(
                                "SubscribeToProjectDeletionUpdates",
                                linkedCts.Token),
                            "subscribe to project deletion updates");
                    }

                    // resubscribe project reset callbacks
                    foreach (var pToC in _projectResetEventCallbacks.Where(pToC => pToC.Value.Any()))
                    {
                        await RetryWithBackoff(() =>
                            _hubConnection.InvokeAsync(
                                "SubscribeToProjectResetUpdates",
                                pToC.Key, linkedCts.Token),
                            $"subscribe to project reset updates for project {pToC.Key}");
                    }

                    _logger?.LogInformation("The events are resubscribed.");
                }
                finally
                {
                    linkedCts.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                _logger?.LogWarning("Event resubscription was canceled");
            }
            catch (Exception ex)
            {
                _logger?.LogCritical(ex, "Failed to resubscribe the events.");
            }
        }

        #endregion
    }
}
