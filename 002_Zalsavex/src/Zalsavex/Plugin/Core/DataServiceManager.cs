/*
 * Keeps one data service client alive for the plugin: it starts the client with retries, stops it,
 * switches the project whose updates are received, and restarts after network address changes.
 * StartAsync, ChangeProjectAsync and DisposeAsync each hold a one-slot semaphore for their whole
 * run, so they never overlap one another. A start creates or reuses the client, runs its start
 * under the retry policy, and then registers project-created, project-deleted and per-project
 * object callbacks. Client state changes are mapped onto a sync status view model and forwarded
 * through PluginEvents, and incoming objects are converted before they are raised as plugin
 * events.
 */
#nullable enable

using Almetia.Core.Serialization.Json.Converter;
using Almetia.DataService.Client.Enums;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Almetia.DataService.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.UI.Commands;
using Zalsavex.Plugin.Core.UI.SyncStatus;
using Zalsavex.Plugin.Core.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Zalsavex.Plugin.Core;

/// <inheritdoc />
public sealed class DataServiceManager : IDataServiceManager, IAsyncDisposable
{
    private readonly ILogger _logger;

    private readonly IUserCredentialsProvider _userCredentialsProvider;
    private readonly IAuthFlow _authFlow;
    private readonly IOptionsMonitor<CorePluginOptions> _coreOptionsMonitor;

    /// <summary>
    /// Wraps each client start in StartAsyncInner, so a failing connection attempt is retried
    /// instead of failing the start right away.
    /// </summary>
    private readonly IRetryPolicy _retryPolicy = RetryPolicy.DefaultExponentialBackoff;

    /// <summary>
    /// One-shot debounce timer. It is created disarmed and is armed only by
    /// OnNetworkAddressChanged; when it fires it starts the client again.
    /// </summary>
    private readonly Timer _networkChangedTimer;

    // Sync status info must be kept alive until unregistered
    private readonly SyncStatusInfoViewModel _syncStatusInfo;

    /// <summary>
    /// Passed to the sync status view. It restarts a disconnected client, and otherwise asks the
    /// plugin to refresh remote data.
    /// </summary>
    private readonly ICommand _refreshCommand;

    // Prevent new start while client is already starting and vice versa
    private readonly SemaphoreSlim _startSemaphore = new(1, 1);

    /// <inheritdoc />
    public IDataServiceClient? Client => _dataServiceClient;

    /// <inheritdoc />
    public bool Started => _clientStarted;

    /// <inheritdoc />
    public DataServiceClientState State => Client?.State ?? DataServiceClientState.Disconnected;

    /// <summary>
    /// Token source of the current start. StartAsync replaces it, StopAsync cancels it when no
    /// start has completed, and DisposeAsync cancels it too. ChangeProjectAsync takes its token for
    /// new subscriptions.
    /// </summary>
    private CancellationTokenSource? _stopStartSource;

    /// <summary>
    /// Created lazily and kept across failed starts. ResetState clears it.
    /// </summary>
    private IDataServiceClient? _dataServiceClient;

    /// <summary>
    /// Project whose object callbacks are registered right now, or null if none are. Subscribing to
    /// the same id again does nothing.
    /// </summary>
    private long? _latestProjectId;

    /// <summary>
    /// Project used by network-triggered restarts and by RestartAsync. ResetState does not clear
    /// it, so a restart returns to the last project. A value of zero or less means no per-project
    /// subscription.
    /// </summary>
    private long _startProjectId;

    /// <summary>
    /// Read by the client through a delegate. Each start overwrites it, so a client reused from an
    /// earlier start follows the newest token.
    /// </summary>
    private CancellationToken _clientCancellationToken;

    /// <summary>
    /// Flag indicating if the client has been started, and requires stop before dispose.
    /// </summary>
    private bool _clientStarted;

    private TimeSpan _debounceDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Initializes a new instance of the <see cref="DataServiceManager"/> class.
    /// </summary>
    /// <param name="userCredentialsProvider">The user credentials info to use.</param>
    /// <param name="authFlow">The provider to use to get valid authentication tokens.</param>
    /// <param name="coreOptionsMonitor">The plugin core options monitor.</param>
    /// <param name="syncStatusInfoRegistry">The <see cref="SyncStatusInfoRegistry"/> to use, or <see langword="null"/> if no sync status infos are supported.</param>
    /// <param name="loggerFactory">The <see cref="Logging.ILoggerFactory"/> to create loggers with, or <see langword="null"/> for no logging.</param>
    public DataServiceManager(
        IUserCredentialsProvider userCredentialsProvider,
        IAuthFlow authFlow,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        SyncStatusInfoRegistry? syncStatusInfoRegistry = null,
        Logging.ILoggerFactory? loggerFactory = null)
    {
        userCredentialsProvider.ThrowIfNull();
        authFlow.ThrowIfNull();
        coreOptionsMonitor.ThrowIfNull();

        _coreOptionsMonitor = coreOptionsMonitor;
        _userCredentialsProvider = userCredentialsProvider;
        _authFlow = authFlow;

        // Falls back to a logger that discards everything, so the rest of the class never has to
        // null-check it.
        _logger = loggerFactory?.GetCurrentClassLogger() ?? NullLogger.Instance;

        _refreshCommand = new RelayCommand(
            () =>
            {
                if (State == DataServiceClientState.Disconnected)
                {
                    // Fire-and-forget: the command does not wait for the restart, and any
                    // exception from it is not observed here.
                    _ = RestartAsync();
                    return;
                }

                PluginEvents.NotifyRefreshRemoteDataRequested();
            },
            null);

        _syncStatusInfo = new SyncStatusInfoViewModel(Guid.NewGuid())
        {
            Priority = SyncStatusPriority.High,
        };
        // Shows the disconnected state before any start, with the refresh command available as the
        // way to connect.
        _syncStatusInfo.Disconnected(_coreOptionsMonitor.CurrentValue.EnvMode, _refreshCommand);
        syncStatusInfoRegistry?.Register(_syncStatusInfo);

        // Setup network change monitor
        _networkChangedTimer = new Timer(_ =>
        {
            _logger.LogDebug("Restart after network change.");
            // Restarts with the project of the last start or project change.
            _ = StartAsync(_startProjectId);
        }, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Removed again in DisposeAsync. Without that, the static event would keep this instance
        // reachable.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The handler is unhooked before the timer is stopped, so a late address change cannot
        // re-arm a timer that is about to be disposed.
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _networkChangedTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _networkChangedTimer.Dispose();

        // Cancels any start still in progress, so the semaphore wait below can finish once that
        // start unwinds.
        _stopStartSource?.CancelAndDispose();
        _stopStartSource = null;
        // The semaphore is taken and never released. After this point no start or project change
        // can run, because the semaphore is disposed.
        await _startSemaphore.WaitAsync().ConfigureAwait(false);
        _startSemaphore.Dispose();

        await DisposeDataServiceClientAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task StartAsync(long projectId)
    {
        // This check runs before the semaphore is taken. It only rejects calls made after an
        // earlier start got past the client start.
        if (_clientStarted)
        {
            _logger.LogWarning("Data service client has already been started.");
            return;
        }

        await _startSemaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            // Cancels the token of any earlier attempt before a fresh source is created for this
            // one.
            _stopStartSource?.CancelAndDispose();
            _stopStartSource = new CancellationTokenSource();

            var cancellationToken = _stopStartSource.Token;

            _syncStatusInfo.Connecting(_coreOptionsMonitor.CurrentValue.EnvMode, canCancel: true);
            // Exceptions from the start reach the caller, after the finally block below releases
            // the semaphore. If the client start fails, _clientStarted stays false.
            await StartAsyncInner(projectId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _startSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        if (_clientStarted)
        {
            // Only Connected, Reconnecting or Disconnected clients are torn down; any other state
            // leaves the client and the started flag untouched.
            if (State is DataServiceClientState.Connected or DataServiceClientState.Reconnecting or DataServiceClientState.Disconnected)
            {
                // Callbacks are removed only while the client is Connected. A Reconnecting or
                // Disconnected client is disposed without removing them.
                if (State == DataServiceClientState.Connected && Client is not null)
                {
                    try
                    {
                        // The three removals run at the same time. A failure is only logged, and
                        // disposal still goes ahead.
                        await Task.WhenAll(
                            Client.RemoveAllProjectCreatedCallbacks(),
                            Client.RemoveAllProjectDeletedCallbacks(),
                            UnsubscribeProjectUpdatesAsync());
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Failed to unsubscribe to data service client callbacks.");
                    }
                }

                try
                {
                    await DisposeDataServiceClientAsync();
                }
                catch (Exception exception)
                {
                    _logger.LogCritical(exception, "Failed to dispose the data service client.");
                    // Disposal threw before its own reset ran. Clearing the state here lets a
                    // later StartAsync create a new client.
                    ResetState();
                }

                _logger.LogInformation("Data service client is stopped.");
                // After the reset Client is null, so State reads Disconnected. The view then shows
                // disconnected, and that state is raised as a plugin event.
                OnStateChanged(State);
            }
            else
            {
                _logger.LogWarning("Data service client is {State}, skip unsubscribing and stopping.", State);
            }
        }
        else
        {
            // Nothing has started yet. Cancelling here makes a start that is still connecting see
            // cancellation through its token.
            _stopStartSource?.CancelAndDispose();
            _stopStartSource = null;

            _logger.LogWarning("Data service client has already been stopped.");
        }
    }

    /// <inheritdoc />
    public async Task ChangeProjectAsync(long projectId)
    {
        if (!_clientStarted)
        {
            _logger.LogError("Cannot change project, client not started.");
            return;
        }

        await _startSemaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            // Stored before subscribing, so a later restart uses this project even if the
            // subscription below fails.
            _startProjectId = projectId;

            // A positive id switches the subscription to that project. Zero or a negative id only
            // removes the current one.
            if (projectId > 0)
            {
                if (_stopStartSource is null)
                {
                    throw new NullReferenceException("Cancellation token source is null.");
                }

                // This call unsubscribes the previous project by itself, and it logs its own
                // failures instead of throwing.
                await SubscribeProjectUpdatesAsync(projectId, _stopStartSource.Token);
            }
            else
            {
                await UnsubscribeProjectUpdatesAsync();
            }
        }
        finally
        {
            _startSemaphore.Release();
        }
    }

    /// <summary>
    /// Also attached as the client's StateChanged handler. States other than the three below update
    /// no view and are only forwarded.
    /// </summary>
    private void OnStateChanged(DataServiceClientState state)
    {
        switch (state)
        {
            case DataServiceClientState.Disconnected:
                _syncStatusInfo.Disconnected(_coreOptionsMonitor.CurrentValue.EnvMode, _refreshCommand);
                break;
            case DataServiceClientState.Connected:
                _syncStatusInfo.Connected(_coreOptionsMonitor.CurrentValue.EnvMode, _refreshCommand);
                break;
            case DataServiceClientState.Reconnecting:
                _syncStatusInfo.Connecting(_coreOptionsMonitor.CurrentValue.EnvMode, canCancel: true);
                break;
        }

        PluginEvents.NotifyDataServiceStateChanged(state);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Only restart if client is not started and user is logged in
        if (_clientStarted || !_userCredentialsProvider.IsUserLoggedIn)
        {
            return;
        }

        // Skip if changing project
        if (!_startSemaphore.Wait(0))
        {
            return;
        }

        _startSemaphore.Release();

        // Each change pushes the due time forward and the period stays infinite. For example,
        // three changes one second apart lead to a single restart two seconds after the last one.
        _ = _networkChangedTimer.Change(_debounceDelay, Timeout.InfiniteTimeSpan);
    }

    private IDataServiceClient GetOrCreateDataServiceClient(CancellationToken cancellationToken)
    {
        // The token is updated even when an existing client is reused, and the client reads it
        // through the delegate below.
        _clientCancellationToken = cancellationToken;

        // If we already have a client, use it
        if (_dataServiceClient is null)
        {
            // The client reads its cancellation token through a delegate over the token of the
            // latest start, so a client kept from an earlier start follows the current token.
            _dataServiceClient = DataServiceClient.CreateDataServiceClient(
                _coreOptionsMonitor.CurrentValue.DataServiceHub,
                _userCredentialsProvider,
                _authFlow,
                () => _clientCancellationToken);
            _dataServiceClient.StateChanged += OnStateChanged;
        }

        return _dataServiceClient;
    }

    /// <summary>
    /// Stops the client first if it has started, so the following start is not turned away by the
    /// started check.
    /// </summary>
    private async Task RestartAsync()
    {
        if (_clientStarted)
        {
            await StopAsync().ConfigureAwait(false);
        }

        await StartAsync(_startProjectId).ConfigureAwait(false);
    }

    private async Task DisposeDataServiceClientAsync()
    {
        if (_dataServiceClient is not null)
        {
            // Unhooked before disposal, so state changes raised while disposing do not reach
            // OnStateChanged. StopAsync reports the final state itself.
            _dataServiceClient.StateChanged -= OnStateChanged;
            await _dataServiceClient.DisposeAsync().ConfigureAwait(false);
        }

        // Runs even when no client existed. It is skipped only if DisposeAsync throws.
        ResetState();
    }

    private void ResetState()
    {
        _dataServiceClient = null;
        _latestProjectId = null;
        _clientStarted = false;
    }

    private async Task SubscribeProjectUpdatesAsync(long projectId, CancellationToken cancellationToken)
    {
        // Already subscribed on this project: nothing to do
        if (_latestProjectId.HasValue && _latestProjectId.Value == projectId)
        {
            return;
        }

        // Callbacks of the previous project are removed before any for the new project are added.
        await UnsubscribeProjectUpdatesAsync();

        try
        {
            _logger.LogDebug("SubscribeProjectUpdatesAsync for project {ProjectId} started.", projectId);

            // Register for updates
            await Task.WhenAll(
                Client!.AddObjectsOfTypeModifiedCallbacks(projectId, AlmetiaObjectType.Board, PluginEvents.NotifyBoardUpdated, cancellationToken),
                Client.AddObjectsOfTypeModifiedCallbacks(projectId, AlmetiaObjectType.Comment, OnCommentUpdated, cancellationToken),
                Client.AddObjectsOfTypeModifiedCallbacks(projectId, AlmetiaObjectType.DeletedObject, OnObjectDeleted, cancellationToken),
                Client.AddObjectsOfTypeModifiedCallbacks(projectId, AlmetiaObjectType.ThreeDModelDynamicAsset, OnAssetUpdated, cancellationToken));

            _logger.LogDebug("SubscribeProjectUpdatesAsync for project {ProjectId} finished.", projectId);
            // Recorded only after all four succeed. If subscribing to project 5 fails, the value
            // stays null, so a later call for project 5 tries again instead of skipping.
            _latestProjectId = projectId;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to SubscribeProjectUpdatesAsync for project {ProjectId}.", projectId);
            _latestProjectId = null;
        }
    }

    private async Task UnsubscribeProjectUpdatesAsync()
    {
        if (!_latestProjectId.HasValue)
        {
            return;
        }

        var latestProjectId = _latestProjectId.Value;

        try
        {
            _logger.LogDebug("UnsubscribeProjectUpdatesAsync for project {ProjectId} started.", latestProjectId);

            // Cleared before the removals start, so a failed removal is not tried again, and the
            // next subscribe does not count the old project as subscribed.
            _latestProjectId = null;

            await Task.WhenAll(
                Client!.RemoveAllObjectsOfTypeModifiedCallbacks(latestProjectId, AlmetiaObjectType.Board),
                Client.RemoveAllObjectsOfTypeModifiedCallbacks(latestProjectId, AlmetiaObjectType.Comment),
                Client.RemoveAllObjectsOfTypeModifiedCallbacks(latestProjectId, AlmetiaObjectType.DeletedObject),
                Client.RemoveAllObjectsOfTypeModifiedCallbacks(latestProjectId, AlmetiaObjectType.ThreeDModelDynamicAsset));

            _logger.LogDebug("UnsubscribeProjectUpdatesAsync for project {ProjectId} finished.", latestProjectId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to UnsubscribeProjectUpdatesAsync for project {ProjectId}.", latestProjectId);
        }
    }

    private void OnProjectCreated(Project jsonModelProject)
    {
        // Only the id of the converted project is forwarded.
        PluginEvents.NotifyProjectCreated(ProjectConverter.Convert(jsonModelProject).ProjectId);
    }

    private void OnCommentUpdated(IAlmetiaObject jsonObject)
    {
        // The handler needs both a comment type and a successful conversion. Anything else is
        // logged as a warning and dropped.
        if (jsonObject is Comment jsonComment &&
            PluginAlmetiaObjectConverter.ConvertFromJson(jsonComment) is AlmetiaComment commentObject)
        {
            _logger.LogDebug("OnCommentUpdated called for {Comment} comment(Content \"{Content}\").", commentObject.ObjectId, commentObject.Content);
            PluginEvents.NotifyCommentUpdated(commentObject);
        }
        else
        {
            _logger.LogWarning("OnCommentUpdated failed to convert {Comment} to an AlmetiaComment.", jsonObject?.AlmetiaObjectId);
        }
    }

    private void OnAssetUpdated(IAlmetiaObject jsonObject)
    {
        if (jsonObject is Almetia.Core.Serialization.Json.Model.Assets.ThreeDModelDynamicAsset jsonAsset &&
            PluginAlmetiaObjectConverter.ConvertFromJson(jsonAsset) is Almetia.Core.Model.Assets.ThreeDModelDynamicAsset assetObject)
        {
            // Assets that are not top level are dropped without a log entry.
            if (!assetObject.IsTopLevelAsset())
            {
                return;
            }

            _logger.LogDebug("NotifyTopLevelAssetUpdated called for {Object} object.", assetObject.ObjectId);
            PluginEvents.NotifyTopLevelAssetUpdated(assetObject);
        }
        else
        {
            _logger.LogWarning("OnAssetUpdated failed to convert {Object} to an ThreeDModelDynamicAsset.", jsonObject?.AlmetiaObjectId);
        }
    }

    private void OnObjectDeleted(IAlmetiaObject jsonObject)
    {
        if (jsonObject is DeletedObject jsonDeletedObject &&
            PluginAlmetiaObjectConverter.ConvertFromJson(jsonDeletedObject) is AlmetiaDeletedObject deletedObject)
        {
            _logger.LogDebug("OnObjectDeleted called for {Object} object.", deletedObject.ObjectId);
            PluginEvents.NotifyObjectDeleted(deletedObject);
        }
        else
        {
            _logger.LogWarning("OnObjectDeleted failed to convert {Object} to an AlmetiaDeletedObject.", jsonObject?.AlmetiaObjectId);
        }
    }

    private async Task StartAsyncInner(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Stored before connecting, so a network-triggered restart after a failed start goes back
        // to the same project.
        _startProjectId = projectId;

        var client = GetOrCreateDataServiceClient(cancellationToken);

        await _retryPolicy.RunAsync(async token =>
        {
            // The client start gets the stop/start token. The token supplied by the retry policy
            // is checked only after the start returns.
            await client.StartAsync(cancellationToken);

            token.ThrowIfCancellationRequested();

            return Task.CompletedTask;
        }, cancellationToken: cancellationToken);

        // Set once the client has started and before the callbacks are added. If a callback
        // registration then fails, the client still counts as started.
        _clientStarted = true;

        // Get updates whatever the selected project
        await Subscribe(client, projectId, cancellationToken);
    }

    private async Task Subscribe(
        IDataServiceClient client,
        long projectId,
        CancellationToken cancellationToken)
    {
        // The project-created and project-deleted callbacks are added whatever the project id.
        // Failures here propagate to StartAsync, unlike those from SubscribeProjectUpdatesAsync.
        var callbackTasks = new List<Task>
        {
            // Listen updates made on any project
            client.AddProjectCreatedCallback(OnProjectCreated, cancellationToken),
            client.AddProjectDeletedCallback(PluginEvents.NotifyProjectDeleted, cancellationToken),
        };

        // Subscribe to project updates
        if (projectId > 0)
        {
            callbackTasks.Add(SubscribeProjectUpdatesAsync(projectId, cancellationToken));
        }

        await Task.WhenAll(callbackTasks);
    }
}
