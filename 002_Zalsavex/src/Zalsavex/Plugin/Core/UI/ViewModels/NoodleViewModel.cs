/*
 * Backs the plugin's main panel. It tracks the signed-in user, their organizations, the active
 * project, environment mode, deprecation and update flags, and a combined sync status. The
 * constructor pulls shared services from PluginHost, registers its own main sync status, wires up
 * commands and static plugin events, then starts a user request. RequestUser checks deprecation
 * before doing anything else. Setting a new non-null User starts RequestOrganizations, which
 * replaces Organizations and notifies the active project. All of these requests share one
 * cancellation token, which is recreated on every data-service state change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Almetia.DataService.Client.Enums;
using Almetia.UserManagement.Common.Model;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Plugin;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.UI.Commands;
using Zalsavex.Plugin.Core.UI.Messaging;
using Zalsavex.Plugin.Core.UI.SyncStatus;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Models;

namespace Zalsavex.Plugin.Core.UI.ViewModels;

public class NoodleViewModel : NotifyPropertyChangedBase, IDisposable
{
    /// <summary>
    /// Both RunWithRetriesAndTimeout calls use this policy, each with a 30-second timeout; the
    /// internal property exposes the same instance.
    /// </summary>
    private readonly IRetryPolicy retryPolicy = RetryPolicy.DefaultExponentialBackoff;
    internal IRetryPolicy RetryPolicy => retryPolicy;

    private readonly ILogger logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly IUserSettingsSyncManager userSettingsManager;
    private readonly ITransport transport;
    private readonly IAuthFlow authFlow;

    /// <summary>
    /// The source and its token are replaced in OnDataServiceStateChanged, and the old source is
    /// cancelled there. A request keeps the token it was started with, so work begun under an
    /// earlier connection state is cancelled.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    private CancellationToken cancellationToken;

    public CancellationToken CancellationToken => cancellationToken;

    private ObservableCollection<Organization> organizations = [];
    public ObservableCollection<Organization> Organizations
    {
        get => organizations;
        // UpdateOrganization is called on every assignment, even when SetProperty reports no
        // change, so the active project always sees the latest list.
        set
        {
            SetProperty(ref organizations, value);
            ActiveProjectViewModel?.UpdateOrganization();
        }
    }

    private EnvMode envMode;
    public EnvMode EnvMode
    {
        get => envMode;
        set => SetProperty(ref envMode, value);
    }

    private string designAppName = String.Empty;
    public string DesignAppName
    {
        get => designAppName;
        set => SetProperty(ref designAppName, value);
    }

    private string pluginVersion = string.Empty;
    public string PluginVersion
    {
        get => pluginVersion;
        set => SetProperty(ref pluginVersion, value);
    }

    public string PluginName { get; set; } = String.Empty;

    private User user;
    public User User
    {
        get => user;
        // Username follows DisplayName and falls back to empty on null. Organizations are
        // requested only when the value actually changed and is non-null. The offline placeholder
        // user with Guid.Empty also triggers the call, but RequestOrganizations returns early for
        // it.
        set
        {
            if (SetProperty(ref user, value))
            {
                Username = value?.DisplayName ?? String.Empty;
                if (user != null)
                {
                    _ = RequestOrganizations(CancellationToken);
                }
            }
        }
    }

    private string username = String.Empty;
    public string Username
    {
        get => username;
        set => SetProperty(ref username, value);
    }

    private bool isUpdateAvailable;
    public bool IsUpdateAvailable
    {
        get => isUpdateAvailable;
        set => SetProperty(ref isUpdateAvailable, value);
    }

    private bool isDeprecated;
    public bool IsDeprecated
    {
        get => isDeprecated;
        set => SetProperty(ref isDeprecated, value);
    }

    private bool isShowEditViewSheetSetsHelp;
    private bool isDoNotShowEditViewSheetSetsHelp;

    /// <summary>
    /// Once the user has opted out, any attempt to show the help is stored as false: with
    /// isDoNotShowEditViewSheetSetsHelp true, assigning true leaves the property false.
    /// </summary>
    public bool ShowEditViewSheetSetsHelp
    {
        get => isShowEditViewSheetSetsHelp;
        set => SetProperty(ref isShowEditViewSheetSetsHelp, value && !isDoNotShowEditViewSheetSetsHelp);
    }


    /// <summary>
    /// Starts from the manager's state and is later updated only by OnDataServiceStateChanged.
    /// RequestUser and RequestOrganizations read it to choose between offline and online paths.
    /// </summary>
    private DataServiceClientState connectionState;

    private NoodleProjectViewModel projectViewModel;
    public NoodleProjectViewModel ActiveProjectViewModel
    {
        get => projectViewModel;
        // The outgoing project's two statuses are unregistered before the swap, and the incoming
        // project's statuses are registered afterwards. Assigning the same instance again
        // re-registers its statuses but skips Activate, because Activate runs only when the
        // reference changed.
        set
        {
            if (projectViewModel != null)
            {
                syncStatusInfoRegistry.Unregister(projectViewModel.SyncStatusInfo);
                syncStatusInfoRegistry.Unregister(projectViewModel.AssetsSyncStatusInfo);
            }
            var projectChanged = SetProperty(ref projectViewModel, value);
            if (projectViewModel != null)
            {
                syncStatusInfoRegistry.Register(projectViewModel.SyncStatusInfo);
                syncStatusInfoRegistry.Register(projectViewModel.AssetsSyncStatusInfo);
                if (projectChanged)
                {
                    projectViewModel.Activate();
                }
            }
        }
    }

    /// <summary>
    /// Holds the update link returned by the last deprecation check. When non-blank, it replaces
    /// the default installer location.
    /// </summary>
    private string updateUrl;

    public ICommand SignOutCommand { get; set; }
    public ICommand SignInCommand { get; set; }
    public ICommand OpenUriCommand { get; set; }
    public ICommand InstallUpdateCommand { get; set; }
    public ICommand OrganizationChangeCommand { get; set; }
    public ICommand DownloadUpdateInstallerCommand { get; set; }
    public ICommand BackToPublishingCommand { get; set; }
    /// <summary>
    /// Passed to every Connected/Disconnected call on the main sync status. Executing it raises the
    /// plugin event that comes back into OnRefreshRemoteDataRequested.
    /// </summary>
    internal ICommand RefreshRemoteDataCommand = new RelayCommand(PluginEvents.NotifyRefreshRemoteDataRequested, null);

    private readonly SyncStatusInfoRegistry syncStatusInfoRegistry;
    private readonly SyncStatusInfoViewModel mainSyncStatus;
    /// <summary>
    /// Its Current value is mirrored into CurrentSyncStatus by StatusAggregatorPropertyChanged.
    /// </summary>
    private readonly SyncStatusAggregator syncStatusAggregator = new();

    private SyncStatusInfoViewModel currentSyncStatus;
    public SyncStatusInfoViewModel CurrentSyncStatus
    {
        get => currentSyncStatus;
        set => SetProperty(ref currentSyncStatus, value);
    }

    /// <summary>
    /// The cancellation token and the event subscriptions are set up before RequestUser starts.
    /// currentSyncStatus is written straight to the field, so no change notification is raised
    /// during construction.
    /// </summary>
    public NoodleViewModel(string appName, string pluginName, string pluginVersion, IDataServiceManager dataServiceManager, IUserSettingsSyncManager userSettingsManager, ITransport transport, IAuthFlow authFlow, ILogger logger)
    {
        this.userSettingsManager = userSettingsManager;
        this.transport = transport;
        this.authFlow = authFlow;
        this.logger = logger;
        userCredentialsProvider = PluginHost.Instance.GetService<IUserCredentialsProvider>();
        coreOptionsMonitor = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>();
        syncStatusInfoRegistry = PluginHost.Instance.GetService<SyncStatusInfoRegistry>();
        mainSyncStatus = new(Guid.NewGuid());
        syncStatusInfoRegistry.Register(mainSyncStatus);
        EnvMode = coreOptionsMonitor.CurrentValue.EnvMode;
        DesignAppName = appName;
        PluginVersion = pluginVersion;
        PluginName = pluginName;
        connectionState = dataServiceManager.State;
        cancellationTokenSource = new CancellationTokenSource();
        cancellationToken = cancellationTokenSource.Token;
        currentSyncStatus = syncStatusAggregator.Current;

        InitializeCommands();
        SubscribeEvents();

        _ = RequestUser(CancellationToken);
        Messenger.Send(new RunCheckForUpdatesMessage());
    }

    /// <summary>
    /// ProjectsSyncManager and AssetsSyncManager are shared statics, so all their managers are
    /// disposed here, not only those created by this instance.
    /// </summary>
    public virtual void Dispose()
    {
        ProjectsSyncManager.DisposeAllManagers();
        AssetsSyncManager.DisposeAllManagers();

        UnsubscribeEvents();
        syncStatusAggregator.Dispose();
        GC.SuppressFinalize(this);
    }

    private void InitializeCommands()
    {
        SignInCommand = new RelayCommand(() => authFlow.SafeLogin(true), null);
        OpenUriCommand = new RelayCommand<string>(uri => { if (uri != null) ProcessUtilities.StartProcess(uri); }, null);
        OrganizationChangeCommand = new RelayCommand<Guid>(organizationId =>
        {
            if (ActiveProjectViewModel != null && organizationId != Guid.Empty)
            {
                ActiveProjectViewModel.OrganizationId = organizationId;
            }
        }, null);
        // The default installer path combines the configured repository location with a fixed file
        // name. Execution is allowed only while IsDeprecated is true.
        DownloadUpdateInstallerCommand = new RelayCommand(() => {
            var currentEnvUrl = Path.Combine(coreOptionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl, "ZalsavexPluginsSetup.exe");
            if (!string.IsNullOrWhiteSpace(updateUrl))
            {
                currentEnvUrl = updateUrl;
            }
            ProcessUtilities.StartProcess(currentEnvUrl);
        }, () => IsDeprecated);

        // The opt-out flag is set before the help is hidden, then persisted through the user
        // settings manager.
        BackToPublishingCommand = new RelayCommand<bool>(isDoNotShowHelpAgainChecked =>
        {
            isDoNotShowEditViewSheetSetsHelp = isDoNotShowHelpAgainChecked;
            ShowEditViewSheetSetsHelp = false;
            logger.LogDebug(
                "Do not show Edit View / Sheet Sets help set to {DoNotShowEditViewSheetSetHelp}.", isDoNotShowEditViewSheetSetsHelp
            );
           userSettingsManager.UpdateDoNotShowViewSheetSetsHelp(isDoNotShowEditViewSheetSetsHelp);
        }, null);
    }

    /// <summary>
    /// PluginEvents are static and keep this instance referenced until UnsubscribeEvents removes
    /// the same five handlers plus the aggregator handler.
    /// </summary>
    private void SubscribeEvents()
    {
        PluginEvents.OnLoggedIn += OnLoggedIn;
        PluginEvents.OnLoggedOut += OnLoggedOut;
        PluginEvents.OnDataServiceStateChanged += OnDataServiceStateChanged;
        PluginEvents.OnPluginUpdateOut += OnPluginUpdateOut;
        PluginEvents.OnRefreshRemoteDataRequested += OnRefreshRemoteDataRequested;
        syncStatusAggregator.PropertyChanged += StatusAggregatorPropertyChanged;
    }

    private void UnsubscribeEvents()
    {
        PluginEvents.OnLoggedIn -= OnLoggedIn;
        PluginEvents.OnLoggedOut -= OnLoggedOut;
        PluginEvents.OnDataServiceStateChanged -= OnDataServiceStateChanged;
        PluginEvents.OnPluginUpdateOut -= OnPluginUpdateOut;
        PluginEvents.OnRefreshRemoteDataRequested -= OnRefreshRemoteDataRequested;
        syncStatusAggregator.PropertyChanged -= StatusAggregatorPropertyChanged;
    }

    private async Task<bool> CheckIsDeprecated()
    {
        try
        {
            mainSyncStatus.Connecting(EnvMode);
            // Version.Parse throws on an empty or malformed PluginVersion; the failure is logged,
            // the status shows as disconnected and the plugin is treated as not deprecated.
            var version = Version.Parse(PluginVersion);
            var deprecationInfo = await PluginHost.Instance
                .GetService<DeprecationManager>()
                .CheckDeprecationAsync(new Version(version.Major, version.Minor, version.Build), CancellationToken);

            updateUrl = deprecationInfo?.UpdateUrl;
            IsDeprecated = deprecationInfo != null;
            mainSyncStatus.Connected(EnvMode, RefreshRemoteDataCommand);
            return IsDeprecated;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to check plugin deprecation.");
            mainSyncStatus.Disconnected(EnvMode, RefreshRemoteDataCommand);
            return false;
        }
    }

    /// <summary>
    /// There are three paths. If the user is not logged in, only the deprecation check runs. If the
    /// user is logged in but not connected and no User is set, a placeholder User with an empty
    /// Guid and the credential email is created. Otherwise the deprecation check runs, and a
    /// deprecated plugin stops here.
    /// </summary>
    private async Task RequestUser(CancellationToken cancellationToken)
    {
        var userCredentials = userCredentialsProvider.GetUserCredentials();

        if (!userCredentialsProvider.IsUserLoggedIn || userCredentials == null)
        {
            await CheckIsDeprecated();
            return;
        }

        // When disconnected but a User is already set, execution falls through to the network
        // calls below.
        if (connectionState != DataServiceClientState.Connected && User == null)
        {
            User = new User(
                Guid.Empty,
                userCredentials.Email
            );

            await CheckIsDeprecated();
            return;
        }

        if (await CheckIsDeprecated())
        {
            return;
        }

        // If fetching the help setting fails, the failure is only logged, the flag keeps its
        // previous value, and the finally block still marks the status Connected.
        try
        {
            mainSyncStatus.Connecting(coreOptionsMonitor.CurrentValue.EnvMode);
            var doNotShowHelpAgainSetting = await userSettingsManager.FetchDoNotShowViewSheetSetsHelp(cancellationToken);
            isDoNotShowEditViewSheetSetsHelp = doNotShowHelpAgainSetting;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to request do not show Edit View / Sheet Sets help value.");
        }
        finally
        {
            mainSyncStatus.Connected(coreOptionsMonitor.CurrentValue.EnvMode, RefreshRemoteDataCommand);
        }


        try
        {
            mainSyncStatus.Connecting(coreOptionsMonitor.CurrentValue.EnvMode);
            var newUser = await TaskUtilities.RunWithRetriesAndTimeout(
                RetryPolicy,
                TimeSpan.FromSeconds(30),
                transport.GetUser,
                cancellationToken,
                logger
            );
            mainSyncStatus.Connected(coreOptionsMonitor.CurrentValue.EnvMode, RefreshRemoteDataCommand);
            // The status is marked Connected before User is assigned, and that assignment then
            // starts the organization request.
            User = newUser;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to request User.");
            mainSyncStatus.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, RefreshRemoteDataCommand);
        }
    }

    private async Task RequestOrganizations(CancellationToken cancellationToken)
    {
        // An empty Guid is the offline placeholder, so the error is logged only when the
        // connection is up.
        if (User == null || User.UserGuid == Guid.Empty)
        {
            if (connectionState == DataServiceClientState.Connected)
            {
                logger.LogError("User not set.");
            }
            return;
        }

        try
        {
            mainSyncStatus.Connecting(coreOptionsMonitor.CurrentValue.EnvMode);
            var organizationsEnumerable = await TaskUtilities.RunWithRetriesAndTimeout(
                                            RetryPolicy,
                                            TimeSpan.FromSeconds(30),
                                            c => transport.GetOrganizations(User.UserGuid, c),
                                            cancellationToken,
                                            logger);
            mainSyncStatus.Connected(coreOptionsMonitor.CurrentValue.EnvMode, RefreshRemoteDataCommand);

            // This must read the old list before it is replaced. Organizations that are no longer
            // returned lose their project sync managers; for example, old {A, B} and new {B, C}
            // removes only A.
            ProjectsSyncManager.RemoveRange(
                Organizations.Select(o => o.OrganizationId)
                             .Except(organizationsEnumerable.Select(o => o.OrganizationId)));

            // Assigning through the property runs its setter, which calls UpdateOrganization on
            // the active project.
            Organizations = new ObservableCollection<Organization>(organizationsEnumerable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to request Organizations.");
            mainSyncStatus.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, RefreshRemoteDataCommand);
        }
    }

    /// <summary>
    /// The user is refreshed first; afterwards, the active project's refresh runs only if its
    /// command can execute.
    /// </summary>
    private async Task RefreshRemote()
    {
        await RequestUser(CancellationToken);
        ActiveProjectViewModel?.RefreshRemoteCommand?.ExecuteIfCan();
    }

    private void OnLoggedIn()
    {
        _ = RequestUser(CancellationToken);
    }

    /// <summary>
    /// Managers are disposed first. Clearing the project unregisters its sync statuses. Clearing
    /// User empties Username without requesting organizations.
    /// </summary>
    private void OnLoggedOut()
    {
        ProjectsSyncManager.DisposeAllManagers();
        AssetsSyncManager.DisposeAllManagers();

        ActiveProjectViewModel = null;
        User = null;
        Organizations = new ObservableCollection<Organization>();
    }

    private void OnDataServiceStateChanged(DataServiceClientState state)
    {
        // Every state value above Connected is collapsed to Disconnected before it is stored and
        // logged.
        if (state > DataServiceClientState.Connected)
        {
            state = DataServiceClientState.Disconnected;
        }

        logger.LogInformation("Updating connection state to {State}.", state);

        connectionState = state;
        EnvMode = coreOptionsMonitor.CurrentValue.EnvMode;

        // Cancelling the previous source stops requests started under the old state before new
        // ones begin with the fresh token.
        cancellationTokenSource?.CancelAndDispose();
        cancellationTokenSource = new CancellationTokenSource();

        cancellationToken = cancellationTokenSource.Token;

        if (state == DataServiceClientState.Connected)
        {
            _ = RequestUser(CancellationToken);
        }
    }

    private void OnPluginUpdateOut(Version version)
    {
        logger.LogInformation("There is a new {Version} version available to install.", version);
        // This only raises the flag; the version itself is only logged.
        IsUpdateAvailable = true;
    }

    private void OnRefreshRemoteDataRequested()
    {
        _ = RefreshRemote();
    }

    private void StatusAggregatorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The handler ignores the property name, so every change notification re-reads Current.
        CurrentSyncStatus = syncStatusAggregator.Current;
    }
}
