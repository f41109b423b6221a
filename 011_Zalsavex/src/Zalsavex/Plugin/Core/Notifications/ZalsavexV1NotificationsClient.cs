/*
 * Keeps a SignalR hub connection open over WebSockets and turns hub pushes into calls on
 * registered callbacks, kept per project and per kind of object, plus global project creation and
 * deletion callbacks. Subscribe methods store a callback under the shared lock and ask the hub to
 * subscribe only for the first callback of a kind. Hub calls made while not connected are skipped,
 * and ResubscribeAsync replays every stored subscription after StartAsync and after each automatic
 * reconnect. Inbound pushes are converted to domain types and handed to snapshots of the callback
 * lists outside the lock. Connection events drive State and StateChanged.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Model;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Notifications
{
	/// <summary>
	/// Notification client for Zalsavex 1.0 hubs.
	/// </summary>
	public sealed class ZalsavexV1NotificationsClient : INotificationsClient
	{
		/// <summary>
		/// ServerTimeout is twenty times KeepAliveInterval (5 minutes against 15 seconds), so many
		/// pings go out before the client treats the server as silent; HandshakeTimeout bounds only
		/// the initial protocol handshake.
		/// </summary>
		private static readonly TimeSpan ServerTimeout = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
		private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromMinutes(2);

		private readonly HubConnection hubConnection;
		private readonly ILogger logger;
		/// <summary>
		/// Guards every callback collection and projectById, because hub message handlers can run
		/// at the same time as subscribe and unsubscribe calls.
		/// </summary>
		private readonly object sync = new();

		// Per-(project, type-tag) callback maps, so board callbacks never see
		// comment events, etc.
		private readonly Dictionary<long, List<Action<DomainProject, DomainObject>>> boardCallbacks = new();
		/// <summary>
		/// Keyed by ProjectId; a missing or empty entry means no server-side subscription is held
		/// for that kind and project.
		/// </summary>
		private readonly Dictionary<long, List<Action<DomainProject, DomainComment>>> commentCallbacks = new();
		private readonly Dictionary<long, List<Action<DomainProject, DomainDeletedObject>>> deletedCallbacks = new();
		private readonly Dictionary<long, List<Action<DomainProject, Guid>>> changesetCallbacks = new();

		// Tracks DomainProject instances by ProjectId so an inbound fan-out (which carries
		// only a ProjectId) can be re-bound to the same DomainProject the caller passed in
		// at subscribe time.
		private readonly Dictionary<long, DomainProject> projectById = new();

		// Global (project-less) callbacks.
		private readonly List<Action<DomainProject>> projectCreatedCallbacks = new();
		private readonly List<Action<DomainProject>> projectDeletedCallbacks = new();

		/// <summary>
		/// Receives UserPermissionChanged and ProjectReset pushes directly; when null, those pushes
		/// are ignored.
		/// </summary>
		private readonly Action<ProjectsChange>? onProjectChanged;

		/// <summary>
		/// Changed only through SetState, and read and written without taking sync.
		/// </summary>
		private NotificationsClientState currentState = NotificationsClientState.Disconnected;
		private bool disposed;

		public NotificationsClientState State => currentState;
		public event Action<NotificationsClientState>? StateChanged;

		/// <summary>
		/// Builds the connection but does not open it, so StartAsync must be called. The handlers
		/// registered here last for the connection's lifetime, so pushes after a reconnect reach
		/// the same dictionaries.
		/// </summary>
		public ZalsavexV1NotificationsClient(
			string hubUri,
			IAuthFlow authFlow,
			Action<ProjectsChange>? onProjectChanged = null,
			ILogger? logger = null)
		{
			_ = hubUri.ThrowIfNullOrWhiteSpace();
			_ = authFlow.ThrowIfNull();

			this.logger = logger ?? NullLogger.Instance;
			this.onProjectChanged = onProjectChanged;

			hubConnection = new HubConnectionBuilder()
				.WithUrl(hubUri, options =>
				{
					// The provider is called whenever the connection needs a token, including on
					// reconnect, so a token refreshed by authFlow is picked up.
					options.AccessTokenProvider = () => authFlow.GetAccessTokenAsync(CancellationToken.None);
					// SignalR allows skipping negotiation only when WebSockets is the sole
					// transport, which the next line sets.
					options.SkipNegotiation = true;
					options.Transports = HttpTransportType.WebSockets;
				})
				.AddJsonProtocol(builder =>
				{
					// Inbound objects and the outbound progress payload are serialized with these
					// shared client settings.
					AlmetiaJsonSerializerOptions.ApplyClientJsonSerializerOptions(builder.PayloadSerializerOptions);
				})
				.WithAutomaticReconnect(new ExponentialBackoffRetryPolicy())
				.Build();

			hubConnection.ServerTimeout = ServerTimeout;
			hubConnection.KeepAliveInterval = KeepAliveInterval;
			hubConnection.HandshakeTimeout = HandshakeTimeout;

			// Hooked before any start so no state transition is missed; DisposeAsync detaches
			// these same three handlers.
			hubConnection.Closed += OnClosed;
			hubConnection.Reconnecting += OnReconnecting;
			hubConnection.Reconnected += OnReconnected;

			ConfigureEventBindings();
		}

		/// <summary>
		/// An unauthorized start is swallowed and reported only as State ConnectionClosedError; any
		/// other start failure propagates. Once connected, every stored subscription is replayed. A
		/// failure there is only logged, which leaves State at Connected with possibly fewer
		/// server-side subscriptions.
		/// </summary>
		public async Task StartAsync(CancellationToken cancellationToken)
		{
			ThrowIfDisposed();
			try
			{
				await hubConnection.StartAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (IsUnauthorizedError(ex))
			{
				logger.LogWarning(ex, "Zalsavex 1.0 hub start unauthorized; stopping notification client.");
				SetState(NotificationsClientState.ConnectionClosedError);
				return;
			}

			SetState(NotificationsClientState.Connected);
			try
			{
				// Subscriptions made before start were stored but never sent, because InvokeAsync
				// skips calls while the connection is not Connected.
				await ResubscribeAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to subscribe Zalsavex 1.0 events after start.");
			}
			logger.LogInformation("Zalsavex 1.0 notification client connected.");
		}

		public async Task DisposeAsync()
		{
			if (disposed)
			{
				return;
			}

			// Set before the awaits so a later call returns early and InvokeAsync stops sending
			// while disposal runs.
			disposed = true;
			// Handlers are detached first so a Closed event raised during disposal cannot set
			// ConnectionClosed or ConnectionClosedError; the final state is Disconnected.
			hubConnection.Closed -= OnClosed;
			hubConnection.Reconnecting -= OnReconnecting;
			hubConnection.Reconnected -= OnReconnected;

			await hubConnection.DisposeAsync().ConfigureAwait(false);
			SetState(NotificationsClientState.Disconnected);
			logger.LogInformation("Zalsavex 1.0 notification client disposed.");
		}

		/// <summary>
		/// The hub subscribe is sent only for the first board callback of this project, and only if
		/// connected. Registering the same delegate twice stores it once.
		/// </summary>
		public async Task SubscribeProjectBoardUpdatesAsync(
			DomainProject project,
			Action<DomainProject, DomainObject> callback,
			CancellationToken cancellationToken)
		{
			_ = project.ThrowIfNull();
			_ = callback.ThrowIfNull();

			if (RegisterProjectCallback(project, callback, boardCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.Board,
					cancellationToken);
			}
		}

		/// <summary>
		/// Drops every board callback for the project, not just one, and sends the hub unsubscribe
		/// only if some existed.
		/// </summary>
		public async Task UnsubscribeProjectBoardUpdatesAsync(DomainProject project)
		{
			if (RemoveProjectCallbacks(project.ProjectId, boardCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.Board,
					CancellationToken.None);
			}
		}

		/// <summary>
		/// Same flow as board updates, using the Comment type tag and commentCallbacks.
		/// </summary>
		public async Task SubscribeProjectCommentUpdatesAsync(
			DomainProject project,
			Action<DomainProject, DomainComment> callback,
			CancellationToken cancellationToken)
		{
			_ = project.ThrowIfNull();
			_ = callback.ThrowIfNull();

			if (RegisterProjectCallback(project, callback, commentCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.Comment,
					cancellationToken);
			}
		}

		public async Task UnsubscribeProjectCommentUpdatesAsync(DomainProject project)
		{
			if (RemoveProjectCallbacks(project.ProjectId, commentCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.Comment,
					CancellationToken.None);
			}
		}

		/// <summary>
		/// Same flow as board updates, using the DeletedObject type tag and deletedCallbacks.
		/// </summary>
		public async Task SubscribeProjectObjectDeletedAsync(
			DomainProject project,
			Action<DomainProject, DomainDeletedObject> callback,
			CancellationToken cancellationToken)
		{
			_ = project.ThrowIfNull();
			_ = callback.ThrowIfNull();

			if (RegisterProjectCallback(project, callback, deletedCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.DeletedObject,
					cancellationToken);
			}
		}

		public async Task UnsubscribeProjectObjectDeletedAsync(DomainProject project)
		{
			if (RemoveProjectCallbacks(project.ProjectId, deletedCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName,
					project.ProjectId,
					AlmetiaObjectType.DeletedObject,
					CancellationToken.None);
			}
		}

		/// <summary>
		/// Changesets use their own hub subscription, which takes only the project id.
		/// </summary>
		public async Task SubscribeProjectChangesetsAsync(
			DomainProject project,
			Action<DomainProject, Guid> callback,
			CancellationToken cancellationToken)
		{
			_ = project.ThrowIfNull();
			_ = callback.ThrowIfNull();

			if (RegisterProjectCallback(project, callback, changesetCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.SubscribeToChangesetUpdatesEventName,
					project.ProjectId,
					cancellationToken);
			}
		}

		public async Task UnsubscribeProjectChangesetsAsync(DomainProject project)
		{
			if (RemoveProjectCallbacks(project.ProjectId, changesetCallbacks))
			{
				await InvokeAsync(
					HubMethodNames.UnsubscribeFromChangesetUpdatesEventName,
					project.ProjectId,
					CancellationToken.None);
			}
		}

		/// <summary>
		/// Progress without a ChangesetId is dropped silently; BuildPluginUpdate depends on this
		/// check having passed.
		/// </summary>
		public async Task SendPluginProgressUpdatesAsync(
			PluginProgressUpdatesEventArgs args,
			CancellationToken cancellationToken)
		{
			_ = args.ThrowIfNull();
			if (args.ChangesetId == null)
			{
				return;
			}

			var request = BuildPluginUpdate(args);
			await InvokeAsync(
				"SendPluginProgressUpdates",
				args.ProjectId,
				request,
				cancellationToken);
		}

		/// <summary>
		/// Creation callbacks are global; only the first one triggers the hub subscribe, and later
		/// ones just join the list.
		/// </summary>
		public async Task SubscribeProjectCreatedAsync(Action<DomainProject> callback, CancellationToken cancellationToken)
		{
			bool first;
			lock (sync)
			{
				first = projectCreatedCallbacks.Count == 0;
				projectCreatedCallbacks.Add(callback);
			}

			if (first)
			{
				await InvokeAsync(HubMethodNames.SubscribeToProjectCreationUpdatesEventName, cancellationToken);
			}
		}

		/// <summary>
		/// Clears all creation callbacks at once; the hub is told only if there were any, so a
		/// repeated call sends nothing.
		/// </summary>
		public async Task UnsubscribeProjectCreatedAsync()
		{
			bool empty;
			lock (sync)
			{
				empty = projectCreatedCallbacks.Count == 0;
				projectCreatedCallbacks.Clear();
			}

			if (!empty)
			{
				await InvokeAsync(HubMethodNames.UnsubscribeFromProjectCreationUpdatesEventName, CancellationToken.None);
			}
		}

		public async Task SubscribeProjectDeletedAsync(Action<DomainProject> callback, CancellationToken cancellationToken)
		{
			bool first;
			lock (sync)
			{
				first = projectDeletedCallbacks.Count == 0;
				projectDeletedCallbacks.Add(callback);
			}

			if (first)
			{
				await InvokeAsync(HubMethodNames.SubscribeToProjectDeletionUpdatesEventName, cancellationToken);
			}
		}

		public async Task UnsubscribeProjectDeletedAsync()
		{
			bool empty;
			lock (sync)
			{
				empty = projectDeletedCallbacks.Count == 0;
				projectDeletedCallbacks.Clear();
			}

			if (!empty)
			{
				await InvokeAsync(HubMethodNames.UnsubscribeFromProjectDeletionUpdatesEventName, CancellationToken.None);
			}
		}

		/// <summary>
		/// Four pushes are routed through the callback lists; UserPermissionChanged and
		/// ProjectReset go straight to onProjectChanged.
		/// </summary>
		private void ConfigureEventBindings()
		{
			hubConnection.On<long, Almetia.Core.Serialization.Json.Model.IAlmetiaObject>("ObjectsOfTypeUpdates", (projectId, almetiaObject) =>
				DispatchObjectOfType(projectId, almetiaObject));

			hubConnection.On<long, ChangesetMetadata>("ChangesetCreated", (projectId, changeset) =>
			{
				// A null changeset or one without a ChangesetId is dropped. Callbacks get a new
				// DomainProject carrying only ProjectId, not the instance stored in projectById.
				if (changeset?.ChangesetId is { } changesetId)
				{
					var stub = new DomainProject { ProjectId = projectId };
					DispatchProjectLevel(stub, changesetId, changesetCallbacks);
				}
			});

			hubConnection.On<Almetia.Core.Serialization.Json.Model.Project>("ProjectCreated", json =>
			{
				// Chains two converters, core JSON model to core model and then to domain; a null
				// result is dropped rather than dispatched.
				var project = ProjectConverter.ToDomain(Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(json));
				if (project != null)
				{
					DispatchGlobal(project, projectCreatedCallbacks);
				}
			});

			// Deletion callbacks likewise receive a DomainProject built from the id alone.
			hubConnection.On<long>("ProjectDeleted", projectId =>
				DispatchGlobal(new DomainProject { ProjectId = projectId }, projectDeletedCallbacks));

			hubConnection.On<long>("UserPermissionChanged", projectId =>
				onProjectChanged?.Invoke(new ProjectsChange(ProjectsChangeType.AccessChanged, new DomainProject { ProjectId = projectId })));

			hubConnection.On<long>("ProjectReset", projectId =>
				onProjectChanged?.Invoke(new ProjectsChange(ProjectsChangeType.FullRefresh, new DomainProject { ProjectId = projectId })));
		}

		/// <summary>
		/// Routes an ObjectsOfTypeUpdates push by its type tag to exactly one callback map. For
		/// example, a Comment pushed for project 42 reaches only commentCallbacks[42]. Types other
		/// than Board, Comment and DeletedObject fall through the switch without logging.
		/// </summary>
		private void DispatchObjectOfType(long projectId, Almetia.Core.Serialization.Json.Model.IAlmetiaObject? almetiaObject)
		{
			if (almetiaObject == null)
			{
				return;
			}

			DomainProject project;
			lock (sync)
			{
				// Reuse the same DomainProject instance the caller registered with.
				// Fall back to a minimal instance if this project wasn't one we were
				// subscribed to.
				if (!projectById.TryGetValue(projectId, out var existing))
				{
					// The fallback is not stored in projectById, so each such push builds a fresh
					// instance.
					existing = new DomainProject { ProjectId = projectId };
				}
				project = existing;
			}

			switch ((AlmetiaObjectType)almetiaObject.AlmetiaObjectType)
			{
				case AlmetiaObjectType.Board:
				{
					var converted = PluginAlmetiaObjectConverter.ConvertFromJson(almetiaObject);
					// A failed conversion is logged with the object id and no callback runs.
					if (converted != null && converted.ToDomain() is { } board)
					{
						DispatchProjectLevel(project, board, boardCallbacks);
					}
					else
					{
						logger.LogWarning("Failed to convert {Object} to DomainObject for board-update dispatch.", almetiaObject.AlmetiaObjectId);
					}
				}
				break;

				case AlmetiaObjectType.Comment:
				{
					// A comment is dispatched only when the payload is the JSON Comment type and
					// it converts to an AlmetiaComment and then to a domain comment.
					if (almetiaObject is Almetia.Core.Serialization.Json.Model.Comment cJson
						&& PluginAlmetiaObjectConverter.ConvertFromJson(cJson) is Almetia.Core.Model.AlmetiaComment almetiaComment
						&& almetiaComment.ToDomain() is { } comment)
					{
						DispatchProjectLevel(project, comment, commentCallbacks);
					}
					else
					{
						logger.LogWarning("Failed to convert {Object} to DomainComment for comment-update dispatch.", almetiaObject.AlmetiaObjectId);
					}
				}
				break;

				case AlmetiaObjectType.DeletedObject:
				{
					if (PluginAlmetiaObjectConverter.ConvertFromJson(almetiaObject) is AlmetiaDeletedObject almetiaDeleted)
					{
						// A missing DeletedAlmetiaObjectType becomes the enum's default value
						// instead of skipping the dispatch.
						var domain = new DomainDeletedObject(
							almetiaDeleted.ObjectId,
							almetiaDeleted.DeletedAlmetiaObjectType.GetValueOrDefault());
						DispatchProjectLevel(project, domain, deletedCallbacks);
					}
					else
					{
						logger.LogWarning("Failed to convert {Object} to DomainDeletedObject for object-deleted dispatch.", almetiaObject.AlmetiaObjectId);
					}
				}
				break;
			}
		}

		/// <summary>
		/// Copies the project's list under the lock and invokes the copy outside it, so a callback
		/// can subscribe or unsubscribe without blocking on sync and without changing the list
		/// being iterated. When the project has no entry, the push is dropped.
		/// </summary>
		private void DispatchProjectLevel<T>(DomainProject project, T data, Dictionary<long, List<Action<DomainProject, T>>> callbacks)
		{
			List<Action<DomainProject, T>> snapshot;
			lock (sync)
			{
				if (!callbacks.TryGetValue(project.ProjectId, out var list))
				{
					return;
				}

				snapshot = new List<Action<DomainProject, T>>(list);
			}

			foreach (var callback in snapshot)
			{
				InvokeCallbackSafe(() => callback(project, data));
			}
		}

		/// <summary>
		/// Same snapshot-then-invoke pattern for the global project lists.
		/// </summary>
		private void DispatchGlobal<T>(T data, List<Action<T>> callbacks)
		{
			List<Action<T>> snapshot;
			lock (sync)
			{
				snapshot = new List<Action<T>>(callbacks);
			}

			foreach (var callback in snapshot)
			{
				InvokeCallbackSafe(() => callback(data));
			}
		}

		// Returns true if this is the first callback for the project (caller should fire the server-side subscribe).
		private bool RegisterProjectCallback<T>(DomainProject project, T callback, Dictionary<long, List<T>> store)
		{
			lock (sync)
			{
				// The last registration wins: board, comment and deletion dispatches for this
				// project then pass this instance to callbacks.
				projectById[project.ProjectId] = project;
				if (!store.TryGetValue(project.ProjectId, out var list))
				{
					list = new List<T>();
					store[project.ProjectId] = list;
				}

				// Read before the add. The first call for project 7 creates an empty list and
				// returns true; a second call sees Count 1 and returns false, so the server
				// subscribe is sent once.
				var wasEmpty = list.Count == 0;
				// Delegate equality means the same method on the same target is not added twice.
				if (!list.Contains(callback))
				{
					list.Add(callback);
				}

				return wasEmpty;
			}
		}

		// Returns true if callbacks were removed (caller should fire the server-side unsubscribe).
		private bool RemoveProjectCallbacks<T>(long projectId, Dictionary<long, List<T>> store)
		{
			lock (sync)
			{
				if (!store.TryGetValue(projectId, out var list) || list.Count == 0)
				{
					return false;
				}

				// Removes the whole entry; projectById keeps its instance for the project.
				store.Remove(projectId);
				return true;
			}
		}

		/// <summary>
		/// A throwing callback is logged and skipped, so the remaining callbacks still run and the
		/// exception does not reach the hub message handler.
		/// </summary>
		private void InvokeCallbackSafe(Action invoke)
		{
			try
			{
				invoke();
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "A Zalsavex 1.0 notification callback threw an exception.");
			}
		}

		/// <summary>
		/// Copies the wanted subscriptions under the lock, then replays them kind by kind with
		/// awaits outside it. The first failing call throws and skips all later ones. The only
		/// exception is the permission-change subscription, which catches its own errors. The
		/// literal method names equal the HubMethodNames constants.
		/// </summary>
		private async Task ResubscribeAsync(CancellationToken cancellationToken)
		{
			List<long> boardProjects;
			List<long> commentProjects;
			List<long> deletedProjects;
			List<long> changesetProjects;
			bool wantsCreated;
			bool wantsDeleted;

			lock (sync)
			{
				boardProjects = boardCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
				commentProjects = commentCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
				deletedProjects = deletedCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
				changesetProjects = changesetCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
				wantsCreated = projectCreatedCallbacks.Count > 0;
				wantsDeleted = projectDeletedCallbacks.Count > 0;
			}

			foreach (var projectId in boardProjects)
			{
				await InvokeAsync("SubscribeToObjectsOfTypeModified", projectId, AlmetiaObjectType.Board, cancellationToken);
			}

			foreach (var projectId in commentProjects)
			{
				await InvokeAsync("SubscribeToObjectsOfTypeModified", projectId, AlmetiaObjectType.Comment, cancellationToken);
			}

			foreach (var projectId in deletedProjects)
			{
				await InvokeAsync("SubscribeToObjectsOfTypeModified", projectId, AlmetiaObjectType.DeletedObject, cancellationToken);
			}

			foreach (var projectId in changesetProjects)
			{
				await InvokeAsync("SubscribeToChangesetUpdates", projectId, cancellationToken);
			}

			if (wantsCreated)
			{
				await InvokeAsync(HubMethodNames.SubscribeToProjectCreationUpdatesEventName, cancellationToken);
			}

			if (wantsDeleted)
			{
				await InvokeAsync(HubMethodNames.SubscribeToProjectDeletionUpdatesEventName, cancellationToken);
			}

			// Sent on every start and reconnect; no callback list controls it.
			await SubscribeToUserPermissionChangedAsync(cancellationToken).ConfigureAwait(false);
		}

		private async Task SubscribeToUserPermissionChangedAsync(CancellationToken cancellationToken)
		{
			try
			{
				await InvokeAsync(HubMethodNames.SubscribeToUserPermissionChangedEventName, cancellationToken);
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Failed to subscribe to {Event}; server may not support it yet.", HubMethodNames.SubscribeToUserPermissionChangedEventName);
			}
		}

		/// <summary>
		/// Raises no event when the state is unchanged, so two Reconnecting transitions in a row
		/// raise StateChanged once. Handlers run synchronously on the caller's thread.
		/// </summary>
		private void SetState(NotificationsClientState newState)
		{
			if (currentState == newState)
			{
				return;
			}

			currentState = newState;
			StateChanged?.Invoke(newState);
		}

		private void ThrowIfDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(ZalsavexV1NotificationsClient));
			}
		}

		/// <summary>
		/// Matches on message text. The exception, or any exception in its InnerException chain,
		/// counts if its message contains "401" and also "Unauthorized" in any case. A message with
		/// only one of the two does not count.
		/// </summary>
		private static bool IsUnauthorizedError(Exception exception)
		{
			for (var current = exception; current != null; current = current.InnerException)
			{
				if (!string.IsNullOrEmpty(current.Message)
					&& current.Message.IndexOf("401", StringComparison.Ordinal) >= 0
					&& current.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// While disposed or not Connected these overloads return without sending or throwing, and
		/// ResubscribeAsync later delivers stored subscriptions. Errors from the hub call itself
		/// propagate to the caller.
		/// </summary>
		private async Task InvokeAsync(string method, CancellationToken cancellationToken)
		{
			if (disposed || hubConnection.State != HubConnectionState.Connected)
			{
				return;
			}

			await hubConnection.InvokeAsync(method, cancellationToken).ConfigureAwait(false);
		}

		private async Task InvokeAsync(string method, object? arg1, CancellationToken cancellationToken)
		{
			if (disposed || hubConnection.State != HubConnectionState.Connected)
			{
				return;
			}

			await hubConnection.InvokeAsync(method, arg1, cancellationToken).ConfigureAwait(false);
		}

		private async Task InvokeAsync(
			string method,
			object? arg1,
			object? arg2,
			CancellationToken cancellationToken)
		{
			if (disposed || hubConnection.State != HubConnectionState.Connected)
			{
				return;
			}

			await hubConnection.InvokeAsync(method, arg1, arg2, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// An unauthorized error gives ConnectionClosedError plus an explicit stop; no error gives
		/// ConnectionClosed; any other error gives ConnectionClosedError.
		/// </summary>
		private Task OnClosed(Exception? error)
		{
			if (error != null && IsUnauthorizedError(error))
			{
				logger.LogWarning(error, "Zalsavex 1.0 connection closed unauthorized; stopping notification client.");
				SetState(NotificationsClientState.ConnectionClosedError);
				// Not awaited, so the handler returns at once and the stop's outcome is not
				// observed.
				_ = hubConnection.StopAsync(CancellationToken.None);
			}
			else if (error == null)
			{
				logger.LogInformation("Zalsavex 1.0 connection closed.");
				SetState(NotificationsClientState.ConnectionClosed);
			}
			else
			{
				logger.LogWarning(error, "Zalsavex 1.0 connection closed with error.");
				SetState(NotificationsClientState.ConnectionClosedError);
			}

			return Task.CompletedTask;
		}

		private Task OnReconnecting(Exception? error)
		{
			// error may be null here, and the warning is logged either way.
			logger.LogWarning(error, "Zalsavex 1.0 connection reconnecting.");
			SetState(NotificationsClientState.Reconnecting);
			return Task.CompletedTask;
		}

		private Task OnReconnected(string? connectionId)
		{
			logger.LogInformation("Zalsavex 1.0 connection reconnected.");
			SetState(NotificationsClientState.Connected);
			// Resubscription runs on the thread pool so the Reconnected handler returns at once.
			// State is already Connected, and failures are only logged.
			_ = Task.Run(async () =>
			{
				try
				{
					await ResubscribeAsync(CancellationToken.None);
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "Failed to resubscribe Zalsavex 1.0 events after reconnection.");
				}
			});
			return Task.CompletedTask;
		}

		private static PluginProgressHubPayload BuildPluginUpdate(PluginProgressUpdatesEventArgs args)
		{
			// Sheets maps to 14 and every other conversion type to 11. State carries the
			// ConversionType name, so Sheets is sent as "Sheets".
			var topLevelObjectType = args.ConversionType == ConversionType.Sheets
				? 14
				: 11;

			return new PluginProgressHubPayload
			{
				ChangesetId = args.ChangesetId!.Value,
				TotalObjectCount = args.TotalObjects,
				CompletedObjectCount = args.CompletedObjects,
				TopLevelObjectId = args.AssetId,
				TopLevelObjectType = topLevelObjectType,
				State = args.ConversionType.ToString()
			};
		}
		/// <summary>
		/// Sent as the second argument of SendPluginProgressUpdates, after the project id.
		/// </summary>
		private sealed class PluginProgressHubPayload
		{
			public Guid ChangesetId { get; set; }
			public int TotalObjectCount { get; set; }
			public int CompletedObjectCount { get; set; }
			public Guid TopLevelObjectId { get; set; }
			public int TopLevelObjectType { get; set; }
			public string State { get; set; } = string.Empty;
		}

		/// <summary>
		/// Never returns null, so automatic reconnect keeps retrying without limit instead of
		/// giving up and raising Closed.
		/// </summary>
		private sealed class ExponentialBackoffRetryPolicy : IRetryPolicy
		{
			public TimeSpan? NextRetryDelay(RetryContext retryContext)
			{
				// Waits 2^(n+1) seconds, capped at 60, where n is the previous retry count.
				// Retries 0, 1 and 2 wait 2, 4 and 8 seconds; retry 5 would be 64 and is capped to
				// 60, like every later retry.
				return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryContext.PreviousRetryCount + 1), 60));
			}
		}

		/// <summary>
		/// These strings must match the server hub's method names exactly, because SignalR
		/// dispatches by name.
		/// </summary>
		private static class HubMethodNames
		{
			public const string SubscribeToObjectsOfTypeModifiedEventName = "SubscribeToObjectsOfTypeModified";
			public const string UnsubscribeFromObjectsOfTypeModifiedEventName = "UnsubscribeFromObjectsOfTypeModified";
			public const string SubscribeToChangesetUpdatesEventName = "SubscribeToChangesetUpdates";
			public const string UnsubscribeFromChangesetUpdatesEventName = "UnsubscribeFromChangesetUpdates";
			public const string SubscribeToProjectCreationUpdatesEventName = "SubscribeToProjectCreationUpdates";
			public const string UnsubscribeFromProjectCreationUpdatesEventName = "UnsubscribeFromProjectCreationUpdates";
			public const string SubscribeToProjectDeletionUpdatesEventName = "SubscribeToProjectDeletionUpdates";
			public const string UnsubscribeFromProjectDeletionUpdatesEventName = "UnsubscribeFromProjectDeletionUpdates";
			public const string SubscribeToUserPermissionChangedEventName = "SubscribeToUserPermissionChanged";
			public const string SendPluginProgressUpdatesEventName = "SendPluginProgressUpdates";
		}
	}
}
