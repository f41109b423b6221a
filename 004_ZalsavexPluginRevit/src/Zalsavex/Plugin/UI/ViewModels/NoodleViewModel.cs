/*
 * Main shell view model for the plugin. It tracks sign-in, the signed-in user and their
 * organizations, the backend environment, update and deprecation status, and the active project
 * view model, and from these it picks the shell panel to show. Auth events, notification-hub state
 * changes and messenger messages about theme and backend switching all lead into
 * RequestUserAndOrganizations and UpdateShellPanel, which reload data and recompute ActivePanel.
 * Each reload replaces a shared CancellationTokenSource, which cancels requests still holding the
 * old token, and OrganizationsFetchSemaphore serializes organization fetches. While the user has
 * no organizations, a background poll refetches every 15 seconds until access is unblocked or the
 * user signs out.
 */
using Almetia.Core.Serialization.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.State;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Vendored.Velopack;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using System.Collections.ObjectModel;
using static Zalsavex.Plugin.UI.Views.EnvironmentSwitcherDialog;

namespace Zalsavex.Plugin.UI.ViewModels
{
  public partial class NoodleViewModel : NotifyPropertyChangedBase, ICommentsVisibilitySource, IDisposable
  {
    /// <summary>
    /// Exponential-backoff policy that RequestOrganizations passes, through RetryPolicy, to the
    /// retry-with-timeout helper.
    /// </summary>
    private readonly IRetryPolicy retryPolicy = Core.Net.RetryPolicy.DefaultExponentialBackoff;

    private readonly ILogger logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly PluginHostSettings pluginHostSettings;
    private readonly IUserSettingsSyncManager userSettingsManager;
    private readonly INoodleProjectViewModelSource noodleProjectViewModelSource;
    private readonly ModalsHelper modalsHelper;
    private readonly IHostWindow hostWindow;
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    private readonly ITransport transport;
    private readonly BackendSwitchService backendSwitchService;
    private readonly IAuthFlow authFlow;
    private readonly IProjectsService projectsService;
    private readonly IStandardLibraryService standardLibraryService;
    private readonly IBackendNotificationService notifications;
    private readonly INoodleViewModelHost noodleViewModelHost;
    private const int CopyrightClicksRequired = 10;
    /// <summary>
    /// Minimum gap between update checks. It is measured from lastUpdatesCheckAt, which is only set
    /// after a check that did not throw.
    /// </summary>
    private static readonly TimeSpan UpdatesCheckCooldown = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CopyrightClickTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan NoOrganizationPollInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Backs cancellationToken. ResetCancellationToken replaces it before each reload, and Dispose
    /// cancels it, so work started with an older token is cancelled.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Non-null only while the no-organization poll is running. StartNoOrganizationPolling uses
    /// this to avoid starting a second poll loop.
    /// </summary>
    private CancellationTokenSource noOrganizationPollCts;
    private CancellationToken cancellationToken;
    private int copyrightClickCount;
    private DateTime copyrightClickLastUtc;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so only one environment switcher dialog can be
    /// open at a time, even with clicks arriving while a dialog is pending.
    /// </summary>
    private int environmentSwitcherDialogOpen;
    /// <summary>
    /// Tells "not fetched yet" apart from "fetched and empty". Without it, IsAccessBlocked would
    /// report true for the empty collection before the first fetch finishes.
    /// </summary>
    private bool areOrganizationsLoaded;

    private ObservableCollection<DomainOrganization> organizations =
      new ObservableCollection<DomainOrganization>();

    private EnvMode envMode;
    private string designAppName = string.Empty;
    private string pluginVersion = string.Empty;
    private DomainUser user;
    private bool isUpdateAvailable;
    private bool isDeprecated;
    private bool isLightTheme = true;
    /// <summary>
    /// Panel ids set by this class are "signIn", "subscriptionNotValid", "none" and
    /// "updateRequired". SetActivePanel replaces any id with "updateRequired" while IsDeprecated is
    /// true.
    /// </summary>
    private string activePanel = "signIn";
    private bool isShowEditViewSheetSetsHelp;
    private bool isDoNotShowEditViewSheetSetsHelp;
    private NotificationsClientState connectionState;
    private bool fetchUserBeforeHubAfterBackendSwitch;
    /// <summary>
    /// One of the two inputs to IsAccessBlocked. Both backend change and sign-out reset it to
    /// false.
    /// </summary>
    private bool isReviewRegistrationIncomplete;

    private readonly SyncStatusAggregator syncStatusAggregator =
      new SyncStatusAggregator();

    private NoodleProjectViewModel projectViewModel;
    private string updateUrl;
    /// <summary>
    /// Ensures UpdateLatestStreamConfigMapAsync lists projects at most once per hub connection. It
    /// is cleared when the hub reports Disconnected, so the next connection refreshes the map
    /// again.
    /// </summary>
    private bool projectMapIsUpdated;
    private bool showCommentsOnViews;
    private SheetResolution sheetResolution;
    private readonly StateRegistry<Guid, OrganizationState> orgStates;
    private readonly SyncStatusInfoRegistry syncStatusInfoRegistry;
    /// <summary>
    /// Status registered once in the constructor. The deprecation check and the organization fetch
    /// drive it through connecting, connected and disconnected.
    /// </summary>
    private readonly SyncStatusInfo mainSyncStatus;
    private SyncStatusInfo currentSyncStatus;
    /// <summary>
    /// Non-null while an update check is running. RunCheckForUpdates skips starting another check
    /// until the finally block clears it.
    /// </summary>
    private Task updatesCheckTask;
    private DateTimeOffset? lastUpdatesCheckAt;

    public event EventHandler<bool> VisibilityChanged;
    public event EventHandler<bool> ShowResolvedCommentsChanged;

    /// <summary>
    /// False when no project view model is active.
    /// </summary>
    public bool ShowResolvedComments => ActiveProjectViewModel?.ShowResolvedComments ?? false;

    internal IRetryPolicy RetryPolicy => retryPolicy;

    public CancellationToken CancellationToken => cancellationToken;

    public ObservableCollection<DomainOrganization> Organizations
    {
      get => organizations;
      set
      {
        SetProperty(ref organizations, value);

        // The active project view model refreshes its own organization selection after the list is
        // replaced.
        ActiveProjectViewModel?.UpdateOrganization();
      }
    }

    /// <summary>
    /// Blocked when review registration is incomplete, or when organizations have been fetched and
    /// the list is empty. For example, before the first fetch (loaded false, count 0) access is not
    /// blocked; after a fetch returning nothing (loaded true, count 0) it is.
    /// </summary>
    internal bool IsAccessBlocked
      => isReviewRegistrationIncomplete ||
         (areOrganizationsLoaded && Organizations.Count == 0);

    public EnvMode EnvMode
    {
      get => envMode;
      set => SetProperty(ref envMode, value);
    }

    public string DesignAppName
    {
      get => designAppName;
      set => SetProperty(ref designAppName, value);
    }

    public string PluginVersion
    {
      get => pluginVersion;
      set => SetProperty(ref pluginVersion, value);
    }

    public DomainUser User
    {
      get => user;
      set => SetProperty(ref user, value);
    }

    internal bool IsSignedIn => userCredentialsProvider.IsUserLoggedIn;

    public bool IsLightTheme
    {
      get => isLightTheme;
      set => SetProperty(ref isLightTheme, value);
    }

    public bool IsUpdateAvailable
    {
      get => isUpdateAvailable;
      set => SetProperty(ref isUpdateAvailable, value);
    }

    public bool IsDeprecated
    {
      get => isDeprecated;
      set => SetProperty(ref isDeprecated, value);
    }

    public string ActivePanel => activePanel;

    public NoodleProjectViewModel ActiveProjectViewModel
    {
      get => projectViewModel;
      set
      {
        // Unregistering must come before SetProperty, because afterwards the field points at the
        // new instance and the old statuses and handler could no longer be reached.
        if (projectViewModel != null)
        {
          syncStatusInfoRegistry.Unregister(projectViewModel.SyncStatusInfo);
          syncStatusInfoRegistry.Unregister(projectViewModel.AssetsSyncStatusInfo);
          syncStatusInfoRegistry.Unregister(projectViewModel.ImportAssetsSyncStatusInfo);
          projectViewModel.PropertyChanged -= OnActiveProjectViewModelPropertyChanged;
        }

        // Assigning the same instance still runs the unregister and register steps and calls
        // Activate again, because those steps do not depend on SetProperty's result.
        SetProperty(ref projectViewModel, value);

        if (projectViewModel != null)
        {
          syncStatusInfoRegistry.Register(projectViewModel.SyncStatusInfo);
          syncStatusInfoRegistry.Register(projectViewModel.AssetsSyncStatusInfo);
          syncStatusInfoRegistry.Register(projectViewModel.ImportAssetsSyncStatusInfo);
          projectViewModel.PropertyChanged += OnActiveProjectViewModelPropertyChanged;
          projectViewModel.Activate();
        }
        else
        {
          // With no project view model active, the shell's own panel has to be recomputed
          // (sign-in, blocked or none).
          UpdateShellPanel();
        }
      }
    }

    public SyncStatusInfo CurrentSyncStatus
    {
      get => currentSyncStatus;
      set => SetProperty(ref currentSyncStatus, value);
    }

    public bool ShowEditViewSheetSetsHelp
    {
      get => isShowEditViewSheetSetsHelp;
      // Once the user has ticked "do not show again", this can never become true, whatever value
      // is assigned.
      set => SetProperty(ref isShowEditViewSheetSetsHelp, value && !isDoNotShowEditViewSheetSetsHelp);
    }

    public SheetResolution SheetResolution
    {
      get => sheetResolution;
      set
      {
        // User settings are persisted and logged only when SetProperty reports an actual change,
        // so re-selecting the current resolution writes nothing.
        if (SetProperty(ref sheetResolution, value))
        {
          logger.LogInformation("Sheet resolution changed - {SheetResolution}.", sheetResolution);

          userSettingsManager.UpdateSheetResolution(sheetResolution);
        }
      }
    }

    public bool ShowCommentsOnViews
    {
      get => showCommentsOnViews;
      set
      {
        if (SetProperty(ref showCommentsOnViews, value))
        {
          // Persisted only on a real change, just like SheetResolution.
          userSettingsManager.UpdateShowComments(showCommentsOnViews);
        }
      }
    }

    public ICommand RefreshCommand { get; set; }
    public ICommand SignOutCommand { get; set; }
    public ICommand SignInCommand { get; set; }
    public ICommand OpenUriCommand { get; set; }
    public ICommand OpenCommunityCommand { get; set; }
    public ICommand InstallUpdateCommand { get; set; }
    public ICommand InstallLatestReleaseCommand { get; set; }
    public ICommand OrganizationChangeCommand { get; set; }
    public ICommand SwitchBackendCommand { get; set; }
    public ICommand ChangeSheetResolutionCommand { get; set; }
    public ICommand DownloadUpdateInstallerCommand { get; set; }
    public ICommand BackToPublishingCommand { get; set; }
    public ICommand PrintSettingsCommand { get; set; }
    public ICommand ShowCommentsOnViewsCommand { get; set; }
    public ICommand CopyrightClickedCommand { get; set; }
    /// <summary>
    /// A single slot, so two organization fetches never update Organizations and orgStates at the
    /// same time.
    /// </summary>
    public SemaphoreSlim OrganizationsFetchSemaphore { get; } = new SemaphoreSlim(1, 1);
    public AccessBlockedViewModel AccessBlockedViewModel { get; } = new AccessBlockedViewModel();
    /// <summary>
    /// Serialized once when the view model is created, for the UI to consume as JSON.
    /// </summary>
    public string SheetResolutions { get; } = AlmetiaJsonSerializer.Serialize(NoodleSheetResolution.SheetResolutions);

    public NoodleViewModel(
      PluginHostSettings pluginHostSettings,
      IBackendNotificationService notifications,
      IUserSettingsSyncManager userSettingsManager,
      INoodleProjectViewModelSource noodleProjectViewModelSource,
      ModalsHelper modalsHelper,
      IHostWindow hostWindow,
      IMainThreadDispatcher mainThreadDispatcher,
      UIThemeProvider uiThemeProvider,
      IOptionsMonitor<CorePluginOptions> optionsMonitor,
      ITransport transport,
      BackendSwitchService backendSwitchService,
      IAuthFlow authFlow,
      IProjectsService projectsService,
      IStandardLibraryService standardLibraryService,
      IUserCredentialsProvider userCredentialsProvider,
      StateRegistry<Guid, OrganizationState> orgStates,
      SyncStatusInfoRegistry syncStatusInfoRegistry,
      INoodleViewModelHost noodleViewModelHost,
      ILogger<NoodleViewModel> logger)
    {
      this.pluginHostSettings = pluginHostSettings;
      this.userSettingsManager = userSettingsManager;
      this.noodleProjectViewModelSource = noodleProjectViewModelSource;
      this.modalsHelper = modalsHelper;
      this.hostWindow = hostWindow.ThrowIfNull();
      this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull();
      this.optionsMonitor = optionsMonitor.ThrowIfNull();
      this.transport = transport;
      this.backendSwitchService = backendSwitchService.ThrowIfNull();
      this.authFlow = authFlow;
      this.projectsService = projectsService;
      this.standardLibraryService = standardLibraryService.ThrowIfNull();
      this.notifications = notifications;
      this.logger = logger;
      this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull();
      this.orgStates = orgStates.ThrowIfNull();
      this.syncStatusInfoRegistry = syncStatusInfoRegistry.ThrowIfNull();
      this.noodleViewModelHost = noodleViewModelHost.ThrowIfNull();

      // The theme is read once here. Later changes arrive through UIThemeChangedMessage.
      isLightTheme = uiThemeProvider.IsLightTheme;

      Messenger.Register<UIThemeChangedMessage>(
        this,
        m =>
        {
          IsLightTheme = m.IsLightTheme;
        }
      );
      Messenger.Register<BackendChangedMessage>(
        this,
        _ => OnBackendChanged()
      );
      Messenger.Register<BackendSwitchStateMessage>(
        this,
        m => OnBackendSwitchStateChanged(m.IsSwitching)
      );
      // The shell's own status, registered alongside the active project's statuses in the shared
      // registry.
      mainSyncStatus = new SyncStatusInfo(Guid.NewGuid(), optionsMonitor);
      syncStatusInfoRegistry.Register(mainSyncStatus);

      // Construction fails outright if the host app is unset, before any commands or subscriptions
      // are set up.
      var appName = pluginHostSettings.App?.ToString() ?? throw new InvalidOperationException("The app name is unset.");
      var version = pluginHostSettings.GetType().Assembly.GetProductVersion();

      logger.LogInformation(
        "Initializing UI for {DesignAppName}, plugin version {PluginVersion}.",
        appName,
        version
      );

      EnvMode = optionsMonitor.CurrentValue.EnvMode;
      DesignAppName = appName;
      PluginVersion = version;

      // Seeded before SubscribeEvents, so RequestOrganizations can decide whether a missing user
      // is worth logging before the first StateChanged event arrives.
      connectionState = notifications.State;
      cancellationTokenSource = new CancellationTokenSource();
      cancellationToken = cancellationTokenSource.Token;
      // Assigned to the field directly. Later updates go through CurrentSyncStatus once
      // SubscribeEvents hooks up the aggregator's PropertyChanged.
      currentSyncStatus = syncStatusAggregator.Current;

      // Commands must exist before the view binds to them, and events are hooked up only after all
      // fields are initialized.
      InitializeCommands();
      SubscribeEvents();

      RunCheckForUpdates();
      UpdateShellPanel();
      // Not awaited, so the constructor returns before the user and organizations arrive. The
      // panel is recomputed again when the request finishes.
      RequestUserAndOrganizations(CancellationToken);
    }

    /// <summary>
    /// Cancels in-flight requests and the no-organization poll, resets project tracking, and
    /// detaches from auth, notification and aggregator events before disposing the aggregator.
    /// </summary>
    public virtual void Dispose()
    {
      cancellationTokenSource?.CancelAndDispose();
      cancellationTokenSource = null;
      StopNoOrganizationPolling();
      ResetProjectsTracking();
      UnsubscribeEvents();
      syncStatusAggregator.Dispose();

      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Raises VisibilityChanged only when it turns comments on. The continuation runs in both
    /// cases, so callers can rely on comments being visible when it executes.
    /// </summary>
    public void EnsureCommentsVisible(Action continuation)
    {
      if (!ShowCommentsOnViews)
      {
        ShowCommentsOnViews = true;
        OnVisibilityChanged(true);
      }

      continuation.Invoke();
    }

    /// <summary>
    /// Does nothing while signed out. Otherwise it adopts the source's current project and, if
    /// access is blocked, switches that project to the blocked view.
    /// </summary>
    public void ActivateProjectModel()
    {
      if (!userCredentialsProvider.IsUserLoggedIn)
      {
        return;
      }

      ActiveProjectViewModel = noodleProjectViewModelSource.ActiveProjectViewModel;
      if (ActiveProjectViewModel is not null && IsAccessBlocked)
      {
        ActiveProjectViewModel.ShowNoOrganizationAccessBlocked();
      }
    }

    private void InitializeCommands()
    {
      // The returned task is discarded. RefreshAsync logs its own failures through the calls it
      // makes.
      RefreshCommand = new RelayCommand(() => RefreshAsync());

      SignInCommand = new RelayCommand(() =>
        authFlow.SafeLogin(true)
      );

      // A null argument is ignored. Any other string is passed to StartProcess as is.
      OpenUriCommand = new RelayCommand<string>(uri =>
      {
        if (uri == null)
        {
          return;
        }

        uri.StartProcess();
      });

      // Runs on a background thread. It first tries to open the community site with a
      // single-sign-on access token, and falls back to opening it without one when the token is
      // empty or fetching it throws.
      OpenCommunityCommand = new RelayCommand(() =>
        Task.Run(async () =>
        {
          try
          {
            var accessToken = await authFlow.GetCommunityAccessTokenAsync(cancellationToken);
            if (!string.IsNullOrEmpty(accessToken))
            {
              $"https://community.pluginvendor.example/session/cookies?access_token={Uri.EscapeDataString(accessToken)}".StartProcess();
              return;
            }
          }
          catch (Exception ex)
          {
            logger.LogError(ex, "Community SSO authentication failed, falling back to standard flow.");
          }

          "https://community.pluginvendor.example".StartProcess();
        })
      );

      OrganizationChangeCommand = new RelayCommand<Guid>(organizationId =>
      {
        ActiveProjectViewModel?.SetOrganizationFromUser(organizationId);
      });

      // Delegates to BackendSwitchService.Apply. The switch reports back through
      // BackendSwitchStateMessage and BackendChangedMessage, which the constructor registers for.
      SwitchBackendCommand = new RelayCommand(backendSwitchService.Apply);

      DownloadUpdateInstallerCommand = new RelayCommand(
        () =>
        {
          // The default installer location is built from the releases repository setting. An
          // update URL returned by the deprecation check, if present, replaces it.
          var installerUrl = Path.Combine(
            optionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl,
            "ZalsavexPluginsSetup.exe"
          );

          if (!string.IsNullOrWhiteSpace(updateUrl))
            installerUrl = updateUrl;

          installerUrl.StartProcess();
        },
        () => IsDeprecated
      );

      ChangeSheetResolutionCommand = new RelayCommand<SheetResolution>(r => SheetResolution = r);

      // The parameter is the "do not show again" checkbox state. It is stored before the help is
      // hidden, and then persisted to user settings.
      BackToPublishingCommand = new RelayCommand<bool>(
        isDoNotShowHelpAgainChecked =>
        {
          isDoNotShowEditViewSheetSetsHelp = isDoNotShowHelpAgainChecked;
          ShowEditViewSheetSetsHelp = false;

          logger.LogDebug(
            "Do not show Edit View / Sheet Sets help set to {DoNotShowEditViewSheetSetHelp}.",
            isDoNotShowEditViewSheetSetsHelp
          );

          userSettingsManager.UpdateDoNotShowViewSheetSetsHelp(
            isDoNotShowEditViewSheetSetsHelp
          );
        }
      );

      ShowCommentsOnViewsCommand = new RelayCommand(() =>
      {
        // Toggles the setting (which persists it through the property setter) and notifies comment
        // listeners with the new value.
        ShowCommentsOnViews = !ShowCommentsOnViews;

        logger.LogInformation("Comments visibility changed - {Visible}.", ShowCommentsOnViews);

        OnVisibilityChanged(ShowCommentsOnViews);
      });

      CopyrightClickedCommand = new RelayCommand(() =>
      {
        var now = DateTime.UtcNow;
        // The counter resets when the gap since the previous click exceeds two seconds. For
        // example, with nine quick clicks and then a three-second pause, the count drops to 0 and
        // that tenth click counts as 1.
        if (copyrightClickCount > 0 && now - copyrightClickLastUtc > CopyrightClickTimeout)
          copyrightClickCount = 0;

        copyrightClickLastUtc = now;
        copyrightClickCount++;

        if (copyrightClickCount < CopyrightClicksRequired)
          return;

        // Resets on the tenth click, so another ten quick clicks are needed to try again.
        copyrightClickCount = 0;

        // Swaps 0 for 1. If the flag was already 1, a dialog is open or being opened, and this
        // click is ignored.
        if (Interlocked.CompareExchange(ref environmentSwitcherDialogOpen, 1, 0) != 0)
          return;

        logger.LogInformation("Opening environment switcher from copyright clicks.");

        Task.Run(() =>
        {
          try
          {
            // The dialog is shown on the main thread through the dispatcher, while this background
            // task waits for it.
            mainThreadDispatcher.Invoke(() =>
              ShowModal(pluginHostSettings.SettingPath, hostWindow.GetMainWindowHandle()));
          }
          catch (Exception ex)
          {
            logger.LogError(ex, "Failed to show environment switcher dialog.");
          }
          finally
          {
            // Cleared in finally, so a failed or closed dialog lets the next ten clicks open it
            // again.
            Interlocked.Exchange(ref environmentSwitcherDialogOpen, 0);
          }
        });
      });

      // The confirmation dialog is shown from a background task. Declining only logs, and
      // confirming launches the installer built from the releases repository setting.
      InstallUpdateCommand = new RelayCommand(() =>
      {
        Task.Run(() =>
        {
          if (!modalsHelper.ShowOkCancel(UIStrings.UpdatePluginInstaller_Title, DialogMessages.UpdatePluginInstaller()))
          {
            logger.LogInformation("Update install declined - {CurrentVersion}.", PluginVersion);
            return;
          }

          logger.LogInformation("Update install started - {CurrentVersion}.", PluginVersion);

          Path.Combine(
            optionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl,
            "ZalsavexPluginsSetup.exe"
          ).StartProcess();
        });
      });

      InstallLatestReleaseCommand = new RelayCommand(() =>
      {
        Task.Run(() =>
        {
          if (!modalsHelper.ShowOkCancel(UIStrings.DownloadLatestReleasePluginInstaller_Title, DialogMessages.DownloadLatestReleasePluginInstaller()))
          {
            logger.LogInformation("Latest release install declined - {CurrentVersion}.", PluginVersion);
            return;
          }

          logger.LogInformation("Latest release install started - {CurrentVersion}.", PluginVersion);

          ((optionsMonitor.CurrentValue.IsZalsavex2
            ? optionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl.TrimEnd('/') + "/ZalsavexPluginsSetup.exe"
            : "https://pluginvendor.example/prod/plugins-installer")).StartProcess();
        });
      });

      SignOutCommand = new RelayCommand(() =>
      {
        Task.Run(() =>
        {
          // Confirmation is asked only when the active project is publishing or importing.
          // Otherwise sign-out happens immediately.
          if ((ActiveProjectViewModel?.AnyStreamPublishInProgress ?? false) ||
              (ActiveProjectViewModel?.Importing ?? false))
          {
            if (!modalsHelper.ShowOkCancel(UIStrings.SignOut_Title, UIStrings.SignOut_Content))
            {
              return;
            }
          }

          authFlow.LogOut();
        });
      });
    }

    /// <summary>
    /// Each handler here is removed again in UnsubscribeEvents, which Dispose calls.
    /// </summary>
    private void SubscribeEvents()
    {
      authFlow.OnLoggedIn += OnLoggedIn;
      authFlow.OnLoggedOut += OnLoggedOut;
      authFlow.OnSignInFailed += OnSignInFailed;
      notifications.StateChanged += OnDataServiceStateChanged;
      syncStatusAggregator.PropertyChanged += StatusAggregatorPropertyChanged;
    }

    private void UnsubscribeEvents()
    {
      authFlow.OnLoggedIn -= OnLoggedIn;
      authFlow.OnLoggedOut -= OnLoggedOut;
      authFlow.OnSignInFailed -= OnSignInFailed;
      notifications.StateChanged -= OnDataServiceStateChanged;
      syncStatusAggregator.PropertyChanged -= StatusAggregatorPropertyChanged;
    }

    /// <summary>
    /// Marks the main status as connecting and asks the deprecation manager about the parsed plugin
    /// version. A version that fails TryParseReleaseVersion, such as a prerelease, skips the
    /// request and returns the current IsDeprecated. Any exception counts as not deprecated. The
    /// finally block always restores the connected status and, when deprecated, moves the active
    /// project to the update-required panel.
    /// </summary>
    private async Task<bool> CheckIsDeprecated()
    {
      try
      {
        mainSyncStatus.Connecting(EnvMode, true);

        if (TryParseReleaseVersion(PluginVersion, out var version) && version is not null)
        {
          var deprecationInfo = await PluginHost.Instance
            .GetService<DeprecationManager>()
            .CheckDeprecationAsync(version, CancellationToken);

          updateUrl = deprecationInfo?.UpdateUrl;
          IsDeprecated = deprecationInfo is not null;
        }

        return IsDeprecated;
      }
      catch
      {
        IsDeprecated = false;
        return false;
      }
      finally
      {
        mainSyncStatus.Connected(EnvMode);
        if (IsDeprecated && ActiveProjectViewModel is not null)
        {
          ActiveProjectViewModel.ActivePanel = "updateRequired";
        }
      }
    }

    /// <summary>
    /// Fetches the user first, because RequestOrganizations needs User.UserId. If a signed-in user
    /// turns out to be blocked, it shows the blocked view (on the project if one is active,
    /// otherwise on the shell) and starts polling. Otherwise it stops any poll and recomputes the
    /// shell panel.
    /// </summary>
    private async Task RequestUserAndOrganizations(CancellationToken cancellationToken)
    {
      await RequestUser(cancellationToken);
      await RequestOrganizations(cancellationToken);

      if (User is not null && IsAccessBlocked)
      {
        if (ActiveProjectViewModel is not null)
        {
          ActiveProjectViewModel.ShowNoOrganizationAccessBlocked();
        }
        else
        {
          UpdateShellPanel();
        }

        StartNoOrganizationPolling();
        return;
      }

      StopNoOrganizationPolling();
      UpdateShellPanel();
    }

    private async Task RequestOrganizations(CancellationToken cancellationToken)
    {
      // ConfigureAwait(false) lets the rest of this method continue on a thread-pool thread.
      await OrganizationsFetchSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

      // This early exit happens before the try block, so it must release the semaphore itself. The
      // finally block below covers only the paths inside try.
      if (User == null || User.UserId == Guid.Empty)
      {
        // A missing user is logged as an error only while the hub is connected. While disconnected
        // it is expected.
        if (connectionState == NotificationsClientState.Connected)
        {
          logger.LogError("User not set.");
        }
        OrganizationsFetchSemaphore.Release();
        return;
      }

      try
      {
        logger.LogTrace("Requesting organization list.");

        mainSyncStatus.Connecting(optionsMonitor.CurrentValue.EnvMode, true);

        // Each attempt has a 30-second timeout, and RetryPolicy decides how often to retry. The
        // outer token still cancels the whole operation.
        var organizations = await TaskUtilities
          .RunWithRetriesAndTimeout(
            RetryPolicy,
            TimeSpan.FromMilliseconds(30000),
            c => transport.GetOrganizations(User.UserId, c),
            cancellationToken,
            logger
          );

        mainSyncStatus.Connected(optionsMonitor.CurrentValue.EnvMode);

        // A null result leaves both the list and areOrganizationsLoaded unchanged, so access is
        // not reported as blocked from a missing response.
        if (organizations == null)
        {
          return;
        }

        areOrganizationsLoaded = true;
        // Finds organizations that disappeared. For example, if the old list is {A, B} and the new
        // one is {B, C}, removedOrgIds is [A]. A is released from project tracking before the list
        // is replaced, and its state is dropped afterwards.
        var currentOrgIds = new HashSet<Guid>(organizations.Select(org => org.OrganizationId));
        var removedOrgIds = Organizations
          .Select(org => org.OrganizationId)
          .Where(id => !currentOrgIds.Contains(id))
          .ToList();
        ReleaseRemovedOrganizations(removedOrgIds);
        Organizations = new ObservableCollection<DomainOrganization>(organizations);
        foreach (var orgId in removedOrgIds)
        {
          orgStates.Remove(orgId);
        }
        foreach (var org in organizations)
        {
          var almetiaOrg = OrganizationConverter.ToAlmetia(org)
            ?? throw new InvalidOperationException("Organization conversion returned null.");
          // Every returned organization has its state rebuilt from its previous state and the
          // converted organization. A null conversion result aborts the update through the catch
          // block below.
          orgStates.Get(org.OrganizationId).Update(existing => new OrganizationState(existing, almetiaOrg));
        }

        logger.LogTrace("Received {Count} organizations.", Organizations.Count);
      }
      catch (Exception e)
      {
        logger.LogError(e, "Unable to request Organizations.");

        // The failed status carries RefreshUserAndOrganizations as its retry action. RefreshAsync
        // invokes that action while the status is Failed.
        mainSyncStatus.Disconnected(optionsMonitor.CurrentValue.EnvMode, RefreshUserAndOrganizations);
      }
      finally
      {
        OrganizationsFetchSemaphore.Release();
      }
    }

    /// <summary>
    /// A fresh token cancels any earlier user and organization request still in flight. The
    /// returned task is not awaited.
    /// </summary>
    internal void RefreshUserAndOrganizations()
    {
      ResetCancellationToken();
      RequestUserAndOrganizations(CancellationToken);
    }

    /// <summary>
    /// The refresh button on the blocked view reloads the user and organizations. The message shown
    /// depends on the IsZalsavex2 option.
    /// </summary>
    internal void ShowNoOrganizationAccessBlocked(AccessBlockedViewModel viewModel)
    {
      viewModel.ThrowIfNull();

      var refreshCommand = new RelayCommand(() => RefreshUserAndOrganizations());
      if (optionsMonitor.CurrentValue.IsZalsavex2)
      {
        viewModel.NoOrganization(refreshCommand);
      }
      else
      {
        viewModel.IncompleteReviewAccount(refreshCommand, optionsMonitor.CurrentValue.HiveEndpoint);
      }
    }

    /// <summary>
    /// While the aggregate status is Failed and offers a retry action, refreshing runs that action
    /// instead of the full remote refresh.
    /// </summary>
    private async Task RefreshAsync()
    {
      // Do something different if there is an issue
      if (currentSyncStatus.Status == SyncStatusState.Failed && currentSyncStatus.RefreshCommand is not null)
      {
        currentSyncStatus.RefreshCommand.Invoke();
        return;
      }

      await RefreshRemote();
    }

    /// <summary>
    /// First the user and organizations are reloaded under a fresh token, then the shell panel and
    /// the remote document are refreshed, and finally the active project runs its own remote
    /// refresh if that command can execute.
    /// </summary>
    private async Task RefreshRemote()
    {
      ResetCancellationToken();

      await RequestUserAndOrganizations(CancellationToken);

      UpdateShellPanel();
      await noodleViewModelHost.RefreshRemoteDocumentAsync(CancellationToken);

      var projectViewModel = this.projectViewModel;
      if (projectViewModel is null)
        return;

      var refreshRemoteCommand = projectViewModel.RefreshRemoteCommand;
      if (refreshRemoteCommand is null)
        return;

      refreshRemoteCommand.ExecuteIfCan();
    }

    private void ResetCancellationToken()
    {
      // Replaces the source rather than reusing it, so a cancelled token is never handed to new
      // work. The CancellationToken property returns the new token from here on.
      cancellationTokenSource?.CancelAndDispose();
      cancellationTokenSource = new CancellationTokenSource();
      cancellationToken = cancellationTokenSource.Token;
    }

    private async Task SetupActiveProjectModel(bool resetPanel = false)
    {
      // The connection state is captured before the awaits below, so a hub change during the
      // reload does not change this run's decision.
      bool connected =
        connectionState == NotificationsClientState.Connected;

      bool isZalsavex2 =
        optionsMonitor.CurrentValue.IsZalsavex2;

      ResetCancellationToken();
      await RequestUserAndOrganizations(CancellationToken);
      UpdateShellPanel();

      // The project panel goes back to its default only when access isn't blocked, which keeps the
      // blocked view in place.
      if (resetPanel && !IsAccessBlocked)
        noodleProjectViewModelSource.ActiveProjectViewModel?.ResetToDefaultPanel();

      // The project model is refreshed only when the hub is connected or IsZalsavex2 is set. The
      // latest-stream map update is not awaited.
      if (connected || isZalsavex2)
      {
        RefreshProjectModel();
        if (IsSignedIn)
          _ = UpdateLatestStreamConfigMapAsync();
      }
    }

    /// <summary>
    /// Tracking is reset through the active project view model when there is one, otherwise
    /// directly on the projects service.
    /// </summary>
    private void ResetProjectsTracking()
    {
      if (ActiveProjectViewModel is not null)
      {
        ActiveProjectViewModel.ResetProjectsService();
      }
      else
      {
        projectsService.Reset();
      }
    }

    /// <summary>
    /// Like ResetProjectsTracking, this routes through the active project view model if present,
    /// otherwise it releases each organization id on the service one by one.
    /// </summary>
    private void ReleaseRemovedOrganizations(IEnumerable<Guid> removedOrganizationIds)
    {
      if (ActiveProjectViewModel is not null)
      {
        ActiveProjectViewModel.ReleaseOrganizations(removedOrganizationIds);
      }
      else
      {
        foreach (var organizationId in removedOrganizationIds)
        {
          projectsService.ReleaseOrganization(organizationId);
        }
      }
    }

    private void OnBackendSwitchStateChanged(bool isSwitching)
    {
      // During a backend switch, both the shell and the project show the empty panel. When the
      // switch ends, the shell panel is recomputed and the project returns to its default panel.
      if (isSwitching)
      {
        ShowEmptyPanel();
        return;
      }

      UpdateShellPanel();
      ActiveProjectViewModel?.ResetToDefaultPanel();
    }

    private void OnBackendChanged()
    {
      // Drops everything tied to the old backend (tracking, organization states, user,
      // organizations, blocked flag, polling) before reloading under the new EnvMode. The reload
      // is not awaited.
      ResetProjectsTracking();
      orgStates.Clear();
      User = null;
      areOrganizationsLoaded = false;
      Organizations = new ObservableCollection<DomainOrganization>();
      EnvMode = optionsMonitor.CurrentValue.EnvMode;
      isReviewRegistrationIncomplete = false;
      StopNoOrganizationPolling();

      // Only non-Zalsavex2 backends set this flag here.
      fetchUserBeforeHubAfterBackendSwitch = !optionsMonitor.CurrentValue.IsZalsavex2;
      ActiveProjectViewModel?.ClearImportSelection();
      SetupActiveProjectModel(true);
    }

    private void OnLoggedIn()
    {
      // Reloads the user and organizations after login and resets the project panel to its
      // default, unless access is blocked.
      SetupActiveProjectModel(true);
    }

    private void OnSignInFailed(SignInFailureInfo failure)
    {
      modalsHelper.ShowSignInFailed(failure, optionsMonitor.CurrentValue.HiveEndpoint);
    }

    private void OnLoggedOut()
    {
      // Clears the same per-user state as a backend switch, and also resets the standard library
      // and cancels in-flight requests. Import selection is cleared before the project view model
      // is dropped.
      ResetProjectsTracking();
      standardLibraryService.Reset();
      orgStates.Clear();
      User = null;
      areOrganizationsLoaded = false;
      Organizations = new ObservableCollection<DomainOrganization>();
      isReviewRegistrationIncomplete = false;
      ActiveProjectViewModel?.ClearImportSelection();
      // Setting this to null runs UpdateShellPanel from the setter after unregistering the
      // project's sync statuses.
      ActiveProjectViewModel = null;
      StopNoOrganizationPolling();
      fetchUserBeforeHubAfterBackendSwitch = false;
      ResetCancellationToken();
    }

    private void OnDataServiceStateChanged(NotificationsClientState state)
    {
      // Any state beyond the one that follows Connected in the enum is treated as Disconnected.
      if (state > NotificationsClientState.Connected + 1)
        state = NotificationsClientState.Disconnected;

      logger.LogInformation("Updating connection state to {State}.", state);
      connectionState = state;
      EnvMode = optionsMonitor.CurrentValue.EnvMode;

      if (state == NotificationsClientState.Connected)
      {
        // When the hub reconnects, the user, organizations and project model are reloaded, but
        // only when the active project is neither publishing nor importing.
        if (ActiveProjectViewModel?.AnyStreamPublishInProgress != true &&
            ActiveProjectViewModel?.Importing != true)
        {
          _ = SetupActiveProjectModel();
        }

        return;
      }

      if (state == NotificationsClientState.Disconnected)
      {
        // Clearing this lets the next connection list projects and rebuild the latest-stream
        // config map.
        projectMapIsUpdated = false;
      }
    }

    /// <summary>
    /// Skips the check if one is already running or if the last successful check was less than 30
    /// minutes ago. Otherwise it starts the check without awaiting it and keeps the task in
    /// updatesCheckTask.
    /// </summary>
    private void RunCheckForUpdates(bool skipCleanup = false)
    {
      if (updatesCheckTask is not null)
      {
        logger.LogDebug("Skip updates check; a check is already in progress.");
        return;
      }
      if (lastUpdatesCheckAt is { } last && DateTimeOffset.UtcNow - last < UpdatesCheckCooldown)
      {
        logger.LogDebug("Skip updates check; within the cooldown.");
        return;
      }

      logger.LogInformation("Check for updates.");

      var options = optionsMonitor.CurrentValue;
      var version = pluginHostSettings.Version;
      // The settings file's folder is taken as the current version's folder, and that folder's
      // parent is passed on as the apps folder. For example, root/apps/v1/settings gives
      // root/apps/v1 and then root/apps.
      var currentAppVersionPath = Path.GetDirectoryName(pluginHostSettings.SettingPath);
      if (version is null)
      {
        logger.LogError("Plugin version unset.");
        return;
      }
      if (string.IsNullOrEmpty(currentAppVersionPath))
      {
        logger.LogError("Plugin path unset.");
        return;
      }
      var currentVersionAppsPath = Path.GetDirectoryName(currentAppVersionPath) ?? string.Empty;
      var releaseFeedUrl = options.InstallerReleasesRepositoryUrl;

      updatesCheckTask = RunCheckForUpdatesAsync(
        releaseFeedUrl, version, currentVersionAppsPath, skipCleanup);
    }

    /// <summary>
    /// UpdateChecker is disposed when the check ends. A non-null result marks an update as
    /// available.
    /// </summary>
    private async Task RunCheckForUpdatesAsync(
      string releaseFeedUrl, Version version, string currentVersionAppsPath, bool skipCleanup)
    {
      try
      {
        using var updateChecker = new UpdateChecker(
          releaseFeedUrl, version, currentVersionAppsPath, logger);
        var latestVersion = await updateChecker.CheckForUpdatesAsync(skipCleanup)
          .ConfigureAwait(false);
        if (latestVersion is not null)
        {
          OnPluginUpdateOut(latestVersion);
        }
        // Set only on success, so a failed check can be retried without waiting for the cooldown.
        lastUpdatesCheckAt = DateTimeOffset.UtcNow;
      }
      catch (Exception e)
      {
        logger.LogError(e, "Failed to check updates.");
      }
      finally
      {
        updatesCheckTask = null;
      }
    }

    /// <summary>
    /// Accepts only plain numeric versions. "1.4.2" parses and returns true, while "1.4.2-beta"
    /// (contains '-'), blank text or text that does not parse all return false with a null version.
    /// </summary>
    private static bool TryParseReleaseVersion(string pluginVersion, out Version version)
    {
      if (string.IsNullOrWhiteSpace(pluginVersion) ||
        pluginVersion.Contains('-') ||
        !Version.TryParse(pluginVersion, out version))
      {
        version = null;
        return false;
      }

      return true;
    }

    private void OnPluginUpdateOut(Version version)
    {
      logger.LogInformation("There is a new {Version} version available to install.", version);
      IsUpdateAvailable = true;
    }

    /// <summary>
    /// Mirrors the aggregator's current status into the bindable property whenever any aggregator
    /// property changes.
    /// </summary>
    private void StatusAggregatorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      CurrentSyncStatus = syncStatusAggregator.Current;
    }

    /// <summary>
    /// Adopts the source's current project view model and asks it to refresh from the remote side
    /// if its command can execute.
    /// </summary>
    private void RefreshProjectModel()
    {
      ActiveProjectViewModel = noodleProjectViewModelSource.ActiveProjectViewModel;
      ActiveProjectViewModel?.RefreshRemoteCommand?.ExecuteIfCan();
    }

    /// <summary>
    /// Decides the shell panel only while no project view model is active. Sign-in comes first,
    /// then the blocked view, then "none". The blocked view model is hidden on every path except
    /// the blocked one.
    /// </summary>
    private void UpdateShellPanel()
    {
      if (ActiveProjectViewModel is not null)
        return;

      if (!IsSignedIn)
      {
        AccessBlockedViewModel.Hide();
        SetActivePanel("signIn");
        return;
      }

      if (IsAccessBlocked)
      {
        ShowNoOrganizationAccessBlocked(AccessBlockedViewModel);
        SetActivePanel("subscriptionNotValid");
        return;
      }

      AccessBlockedViewModel.Hide();
      SetActivePanel("none");
    }

    private void ShowEmptyPanel()
    {
      // PropertyChanged is raised even when the value was already "none", so bindings re-evaluate.
      if (!SetProperty(ref activePanel, "none"))
        OnChanged(nameof(ActivePanel));

      ActiveProjectViewModel?.ShowEmptyPanel();
    }

    private void StartNoOrganizationPolling()
    {
      // A poll that is already running is left as it is. Only one loop runs at a time.
      if (noOrganizationPollCts is not null)
        return;

      noOrganizationPollCts = new CancellationTokenSource();
      _ = PollOrganizationsWhileBlockedAsync(noOrganizationPollCts.Token);
    }

    private void StopNoOrganizationPolling()
    {
      noOrganizationPollCts?.CancelAndDispose();
      noOrganizationPollCts = null;
    }

    /// <summary>
    /// Waits on the poll token, then refetches using the shared request token. It stops when the
    /// poll is cancelled, when the user signs out, when access is unblocked before a fetch, or when
    /// a fetch unblocks it, in which case it stops polling and updates the shell panel.
    /// </summary>
    private async Task PollOrganizationsWhileBlockedAsync(CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          await Task.Delay(NoOrganizationPollInterval, token);
        }
        catch (OperationCanceledException)
        {
          return;
        }

        if (!IsAccessBlocked || !IsSignedIn)
          return;

        await RequestUserAndOrganizations(CancellationToken);

        if (!IsAccessBlocked)
        {
          StopNoOrganizationPolling();
          UpdateShellPanel();
          return;
        }
      }
    }

    private void SetActivePanel(string panelId)
    {
      // A deprecated plugin always shows "updateRequired", whatever panel was asked for. Change
      // notification is forced even when the value is unchanged.
      var resolved = IsDeprecated ? "updateRequired" : panelId;
      if (!SetProperty(ref activePanel, resolved))
        OnChanged(nameof(ActivePanel));
    }

    protected virtual void OnVisibilityChanged(bool isVisible)
    {
      VisibilityChanged?.Invoke(this, isVisible);
    }

    protected virtual void OnShowResolvedCommentsChanged(bool showResolved)
    {
      ShowResolvedCommentsChanged?.Invoke(this, showResolved);
    }

    /// <summary>
    /// Runs at most once per hub connection: projectMapIsUpdated stays false after a failure, so a
    /// later call tries again. It stores the set of project ids from the list call in user
    /// settings.
    /// </summary>
    private async Task UpdateLatestStreamConfigMapAsync()
    {
      if (!projectMapIsUpdated)
      {
        try
        {
          var projects = await transport.ListProjects(cancellationToken);
          var projectIdsMap = new HashSet<long>(projects.Select(p => p.ProjectId));
          userSettingsManager.UpdateLatestStreamConfigMap(projectIdsMap);
          projectMapIsUpdated = true;
        }
        catch (Exception ex)
        {
          logger.LogError(ex, "Failed to update the latest stream config map in User settings.");
        }
      }
    }

    private void OnActiveProjectViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only a change to the active project's ShowResolvedComments is forwarded, with its new
      // value, to ShowResolvedCommentsChanged listeners.
      if (e.PropertyName == nameof(ShowResolvedComments))
      {
        OnShowResolvedCommentsChanged(ShowResolvedComments);
      }
    }
  }
}
