/*
 * Hosts a web app in a WebView2 control and keeps it in step with a NoodleViewModel in both
 * directions. Model and sync-status property changes become JavaScript calls through
 * ExecuteScriptAsync, which drops every script until the page posts its ready event; that event
 * then replays the whole state through RefreshView. Messages posted by the page arrive in
 * OnWebMessageReceived and are mapped to view-model commands by event name. Event names not
 * handled here go to the NoodleProjectView, which shares this host. Messenger messages reload the
 * page on a backend change, open developer tools and toggle memory usage, and Dispose detaches the
 * handlers and disposes the host.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.WebView;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalsavex.Plugin.UI.Views
{
    public class NoodleView : IDisposable
    {
        public const string NoodleAppPath = "noodle-plugin-app\\index.html";

        private readonly WebViewHost webViewHost;
        /// <summary>
        /// Child view for the active project; it receives ActiveProjectViewModel whenever Data or
        /// that property changes, and it handles the web events this class does not recognise.
        /// </summary>
        private readonly NoodleProjectView projectView;

        private readonly WebAppUriProvider webAppUriProvider;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly ILogger<NoodleView> logger;
        /// <summary>
        /// Set once by Dispose. Every public entry point and event handler checks it first, so late
        /// events or queued calls become no-ops.
        /// </summary>
        private bool disposed;

        private readonly NoodleAppInteractionObserver noodleAppInteractionObserver;
        /// <summary>
        /// Gates ExecuteScriptAsync. It becomes true only on the page's "noodleAppReadyEvent" and
        /// is reset to false before each reload.
        /// </summary>
        private bool isNoodleAppReady;

        private object? data;

        public Control Content => this.webViewHost.Content;

        public WebViewHost WebViewHost => this.webViewHost;

        public bool IsZalsavex2 => this.coreOptionsMonitor.CurrentValue.IsZalsavex2;

        /// <summary>
        /// Swapping the model moves the PropertyChanged subscription from the old object to the new
        /// one. It also hands the active project to the project view and pushes the full state to
        /// the page.
        /// </summary>
        public object? Data
        {
            get => this.data;
            set
            {
                if (this.disposed)
                {
                    return;
                }

                // This is a reference comparison on object, so assigning the same instance again
                // skips the resubscribe and refresh.
                if (this.data == value)
                {
                    return;
                }

                if (this.data is INotifyPropertyChanged oldModel)
                {
                    oldModel.PropertyChanged -= this.OnModelPropertyChanged;
                }

                this.data = value;

                if (this.data is INotifyPropertyChanged newModel)
                {
                    newModel.PropertyChanged += this.OnModelPropertyChanged;
                }

                // Any other model type still gets the subscription and refresh, but the project
                // view keeps its previous data.
                if (this.data is NoodleViewModel noodleViewModel)
                {
                    this.projectView.Data = noodleViewModel.ActiveProjectViewModel;
                }

                this.RefreshView();
            }
        }

        public NoodleView(NoodleViewModel data,
                          WebAppUriProvider uriProvider,
                          WebView2EnvironmentProvider environmentProvider,
                          ILogger<NoodleView> logger,
                          IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
                          NoodleAppInteractionObserver noodleAppInteractionObserver)
        {
            this.webAppUriProvider = uriProvider;
            this.coreOptionsMonitor = coreOptionsMonitor;
            this.noodleAppInteractionObserver = noodleAppInteractionObserver;
            this.logger = logger;

            // The project view must exist before Data is assigned below, because the setter writes
            // to projectView.Data.
            this.projectView = new NoodleProjectView(this, coreOptionsMonitor);

            // The start page depends on the IsZalsavex2 option read at construction time. Later
            // option changes only take effect through ReloadNoodleForCurrentBackend.
            this.webViewHost = new WebViewHost(uri: coreOptionsMonitor.CurrentValue.IsZalsavex2 ? uriProvider.NoodleZalsavex2() : uriProvider.NoodleZalsavex1(),
                                               size: null,
                                               environmentProvider: environmentProvider,
                                               logger: logger);
            this.noodleAppInteractionObserver.Bind(this.webViewHost);

            // Assigning after webViewHost exists matters, because RefreshView reaches SetTheme,
            // which sets the host control's BackColor. The page is not ready yet, so the scripts
            // from this first refresh are dropped and only the background colour applies.
            this.Data = data;

            // Developer tools open only when the message targets the Noodle app, since other web
            // apps receive the same message.
            Messenger.Register<OpenWebViewDevToolsMessage>(this, (m) =>
            {
                if (m.App == UIWebApp.Noodle)
                {
                    this.webViewHost.ShowDevTools();
                }
            });

            Messenger.Register<BackendChangedMessage>(this, (_) =>
            {
                this.ReloadNoodleForCurrentBackend();
            });

            // Follows the panel's visibility so the host's memory-usage mode is active only while
            // the panel is shown.
            Messenger.Register<NoodlePanelVisibilityChangedMessage>(this, (m) =>
            {
                this.webViewHost.SetMemoryUsageActive(m.IsVisible);
            });

            this.webViewHost.WebMessageReceived += this.OnWebMessageReceived;
            this.webViewHost.NavigationCompleted += this.OnNavigationCompleted;
        }

        /// <summary>
        /// Safe to call more than once, since the flag makes later calls return immediately.
        /// Handlers are removed before the host is disposed, so no event reaches this object while
        /// the host shuts down.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;

            if (this.data is INotifyPropertyChanged model)
            {
                model.PropertyChanged -= this.OnModelPropertyChanged;
            }

            // Detaches the sync-status handler added in SetSyncStatusInfo, from whichever status
            // object the model holds now.
            if (this.data is NoodleViewModel noodleViewModel && noodleViewModel.CurrentSyncStatus is not null)
            {
                noodleViewModel.CurrentSyncStatus.PropertyChanged -= this.OnSyncStatusInfoPropertyChanged;
            }
            
            this.webViewHost.WebMessageReceived -= this.OnWebMessageReceived;
            this.webViewHost.NavigationCompleted -= this.OnNavigationCompleted;

            this.webViewHost.Dispose();

            this.data = null;
            GC.SuppressFinalize(this);
        }

        public void NotifyHostAttached()
        {
            this.webViewHost.NotifyHostAttached();
        }

        /// <summary>
        /// Can be called from any thread, for example from the BackendChangedMessage handler. When
        /// the control's handle exists and the caller is off the UI thread, the navigation is
        /// posted with BeginInvoke. If no handle exists yet, it runs inline.
        /// </summary>
        public void ReloadNoodleForCurrentBackend()
        {
            if (this.disposed)
            {
                return;
            }

            if (this.webViewHost.Content.IsHandleCreated
                && this.webViewHost.Content.InvokeRequired)
            {
                this.webViewHost.Content.BeginInvoke(new Action(Navigate));
                return;
            }

            Navigate();

            // The disposed check is repeated here because a posted call may run after Dispose.
            void Navigate()
            {
                if (this.disposed)
                {
                    return;
                }

                // Clearing the ready flag holds back scripts aimed at the old page until the new
                // page reports ready and RefreshView replays the state.
                this.isNoodleAppReady = false;
                var noodleUrl = this.coreOptionsMonitor.CurrentValue.IsZalsavex2
                    ? this.webAppUriProvider.NoodleZalsavex2()
                    : this.webAppUriProvider.NoodleZalsavex1();
                this.webViewHost.Navigate(noodleUrl);
            }
        }

        /// <summary>
        /// Scripts sent before the page is ready are discarded, not queued. Callers rely on the
        /// ready event calling RefreshView to resend everything. The script is started without
        /// awaiting its result.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            if (this.disposed)
            {
                return;
            }

            if (this.isNoodleAppReady)
            {
                this.webViewHost.ExecuteAsync(script);
            }
        }

#pragma warning disable CA1502
        /// <summary>
        /// Maps each changed model property to the single setter that pushes it to the page.
        /// Property names not listed are ignored.
        /// </summary>
        private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (this.disposed)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(NoodleViewModel.DesignAppName):
                case nameof(NoodleViewModel.PluginVersion):
                    this.SetDesignAppNameAndPluginVersion();
                    break;

                case nameof(NoodleViewModel.User):
                    this.SetUser();
                    break;

                case nameof(NoodleViewModel.ActivePanel):
                    this.SetActivePanel();
                    break;

                case nameof(NoodleViewModel.IsLightTheme):
                    this.SetTheme();
                    break;

                case nameof(NoodleViewModel.IsUpdateAvailable):
                    this.SetUpdateAvailable();
                    break;

                case nameof(NoodleViewModel.IsDeprecated):
                    this.SetDeprecated();
                    break;

                // Only the project view changes here; the page update for it happens through
                // projectView's own Data handling.
                case nameof(NoodleViewModel.ActiveProjectViewModel):
                    if (this.Data is NoodleViewModel noodleViewModel)
                    {
                        this.projectView.Data = noodleViewModel.ActiveProjectViewModel;
                    }
                    break;

                case nameof(NoodleViewModel.Organizations):
                    this.SetOrganizations();
                    break;

                // A new status object is re-pushed, and SetSyncStatusInfo also re-attaches
                // OnSyncStatusInfoPropertyChanged to it.
                case nameof(NoodleViewModel.CurrentSyncStatus):
                    this.SetSyncStatusInfo();
                    break;

                case nameof(NoodleViewModel.ShowEditViewSheetSetsHelp):
                    this.SetShowEditViewsSheetsSetHelp();
                    break;

                case nameof(NoodleViewModel.SheetResolutions):
                    this.SetSheetResolutions();
                    break;

                case nameof(NoodleViewModel.SheetResolution):
                    this.SetSheetResolution();
                    break;

                case nameof(NoodleViewModel.ShowCommentsOnViews):
                    this.SetShowCommentsOnViews();
                    break;
            }
        }
#pragma warning restore CA1502

        /// <summary>
        /// Handles changes inside the current SyncStatusInfo, as opposed to the model replacing it,
        /// and forwards each field to its own setter.
        /// </summary>
        private void OnSyncStatusInfoPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (this.disposed)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(SyncStatusInfo.Status):
                    this.SetSyncStatusStatus();
                    break;

                case nameof(SyncStatusInfo.DisableSharingPanel):
                    this.SetDisableSharingPanel();
                    break;

                case nameof(SyncStatusInfo.Text):
                    this.SetSyncStatusText();
                    break;

                case nameof(SyncStatusInfo.Tooltip):
                    this.SetSyncStatusTooltip();
                    break;
            }
        }

#pragma warning disable CA1502
        /// <summary>
        /// Converts the posted JSON to a dynamic object whose EventName selects the action. Payload
        /// fields are read dynamically, so a field missing from data.Data fails only at run time
        /// when the member is accessed.
        /// </summary>
        private void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (this.disposed)
            {
                return;
            }

            dynamic? data = WebViewHost.ConvertWebMessage(e);
            if (data is null)
            {
                return;
            }

            switch (data.EventName)
            {
                // The page is ready only now, so the full state is replayed here. Together with
                // OnNavigationCompleted, a successful load can send NoodlePageLoadedMessage twice.
                case "noodleAppReadyEvent":
                {
                    this.isNoodleAppReady = true;
                    this.RefreshView();
                    NotifyNoodlePageLoaded();
                    break;
                }
                case "noodleSignOutEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "SignOut");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.SignOutCommand));
                    break;
                }
                case "noodleSignInEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "SignIn");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.SignInCommand));
                    break;
                }
                case "noodleMenuClickedEvent":
                {
                    // HandleMenuClickedEvent throws for an unknown target, and that exception
                    // propagates out of this handler.
                    this.HandleMenuClickedEvent(data.Data.Target);
                    break;
                }
                case "noodleOrganizationChangeEvent":
                {
                    // An unparsable organization id is ignored silently and no command runs.
                    if (Guid.TryParse(data.Data.OrganizationId, out Guid organizationId))
                    {
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OrganizationChangeCommand), organizationId);
                    }

                    break;
                }
                case "noodleBackendSwitchEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "SwitchBackend");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.SwitchBackendCommand));
                    break;
                }
                case "noodleSharingPanelStatusBarRefreshClickedEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "Refresh");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.RefreshCommand));
                    break;
                }
                case "noodleDownloadUpdateClickedEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "DownloadUpdate");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.DownloadUpdateInstallerCommand));
                    break;
                }
                case "noodleDownloadLatestReleaseClickedEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "DownloadLatestRelease");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.InstallLatestReleaseCommand));
                    break;
                }
                case "noodleSheetResolutionChangeEvent":
                {
                    // Parses the value by enum name, for example "High" into a matching
                    // SheetResolution member; values that don't parse are ignored.
                    if (Enum.TryParse(data.Data.Value, out SheetResolution value))
                    {
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.ChangeSheetResolutionCommand), value);
                    }

                    break;
                }
                case "noodleBackToPublishingClickedEvent":
                {
                    // The command runs only when the payload holds a real bool, so a missing or
                    // non-boolean flag does nothing.
                    if (data.Data.IsDontShowAgain is bool isDontShowAgain)
                    {
                        this.logger.LogInformation("Menu clicked - {MenuItem}.", "BackToPublishing");
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.BackToPublishingCommand), isDontShowAgain);
                    }

                    break;
                }
                case "noodlePrintSettingsClickedEvent":
                {
                    this.logger.LogInformation("Menu clicked - {MenuItem}.", "PrintSettings");
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.PrintSettingsCommand));
                    break;
                }
                case "noodleShowCommentsChangeEvent":
                {
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.ShowCommentsOnViewsCommand));
                    break;
                }
                case "linkClickedEvent":
                {
                    // Only a string Url triggers the command; any other type is ignored.
                    if (data.Data.Url is string uri)
                    {
                        this.logger.LogInformation("Menu clicked - {MenuItem}.", "Link");
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OpenUriCommand), uri);
                    }

                    break;
                }
                case "copyrightClickedEvent":
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.CopyrightClickedCommand));
                    break;
                // Every unrecognised event name is forwarded to the project view together with the
                // whole message.
                default:
                {
                    this.projectView.HandleWebAppEvent(data.EventName, data);
                    break;
                }
            }
        }
#pragma warning restore CA1502

        /// <summary>
        /// The background colour is set on every navigation, including failed ones, so the empty
        /// control matches the theme. The theme script itself only runs if the page is already
        /// ready.
        /// </summary>
        private void OnNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (this.disposed)
            {
                return;
            }

            this.SetTheme();

            if (e.IsSuccess)
            {
                NotifyNoodlePageLoaded();
            }
        }

        /// <summary>
        /// Static because it only broadcasts through the shared Messenger and carries no state from
        /// this view.
        /// </summary>
        private static void NotifyNoodlePageLoaded()
        {
            Messenger.Send(new NoodlePageLoadedMessage());
        }

        /// <summary>
        /// Pushes every piece of state to the page. The project view is refreshed before the active
        /// panel is sent, so the panel id comes last.
        /// </summary>
        private void RefreshView()
        {
            if (this.disposed)
            {
                return;
            }

            this.SetTheme();
            this.SetDesignAppNameAndPluginVersion();
            this.SetUser();
            this.SetDeprecated();
            this.SetUpdateAvailable();
            this.SetSyncStatusInfo();
            this.SetOrganizations();
            this.SetBackend();
            this.SetShowEditViewsSheetsSetHelp();
            this.SetShowCommentsOnViews();
            this.SetSheetResolutions();

            this.projectView.RefreshView();

            this.SetActivePanel();
        }

        private void SetTheme()
        {
            // Reads the flag through a named-property helper rather than a typed cast, so a Data
            // object of another type can still be read.
            bool isLightTheme = this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsLightTheme));
            this.webViewHost.Content.BackColor = isLightTheme ? Color.White : Color.Black;

            // Example: for a light theme the control turns white and "Zalsavex.SetTheme(true)" is
            // sent.
            this.ExecuteScriptAsync(isLightTheme ? "Zalsavex.SetTheme(true)" : "Zalsavex.SetTheme(false)");
        }

        private void SetDesignAppNameAndPluginVersion()
        {
            // Both values are placed inside double quotes in the script, for example
            // SendSetAppNameEvent("name", "1.2").
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAppNameEvent(\"{this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.DesignAppName))}\", \"{this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.PluginVersion))}\")");
        }

        private void SetUser()
        {
            // The user is serialized to JSON and placed in the call as an object literal rather
            // than a quoted string.
            string user = DomainToJsonConverter.SerializeUser(this.Data.GetPropertyValue<DomainUser>(nameof(NoodleViewModel.User)));
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetNoodleUserEvent({user})");
        }

        private void SetActivePanel()
        {
            if (this.Data is not NoodleViewModel noodleViewModel)
            {
                return;
            }

            // While a project view model is active, no panel id is sent from here.
            if (noodleViewModel.ActiveProjectViewModel is not null)
            {
                return;
            }

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActivePanelIdEvent(\"{noodleViewModel.ActivePanel}\")");
        }

        private void SetUpdateAvailable()
        {
            // bool.ToString gives "True" or "False"; lowering it yields the JavaScript literals
            // true or false, for example SendSetUpdateAvailableEvent(true). The same conversion is
            // used by the other boolean setters below.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetUpdateAvailableEvent({this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsUpdateAvailable)).ToString().ToLowerInvariant()})");
        }

        private void SetDeprecated()
        {
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetUpdateRequiredEvent({this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsDeprecated)).ToString().ToLowerInvariant()})");
        }

        private void SetOrganizations()
        {
            if (this.Data is not NoodleViewModel noodleViewModel)
            {
                return;
            }

            ObservableCollection<DomainOrganization> organizations = noodleViewModel.Organizations;
            // An empty collection sends an explicit empty array, so the page clears any list it
            // was showing before.
            if (organizations.Count <= 0)
            {
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent([])");
                return;
            }

            string jsonOrganizations = DomainToJsonConverter.SerializeOrganizations(organizations);
            // When the active project has an organization id, that id is passed as a quoted second
            // argument; otherwise only the list is sent.
            if (this.projectView.Data?.OrganizationId.HasValue ?? false)
            {
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent({jsonOrganizations}, \"{this.projectView.Data!.OrganizationId}\")");
            }
            else
            {
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent({jsonOrganizations})");
            }
        }

        private void SetBackend()
        {
            // The backend label follows the current option value: IsZalsavex2 true sends "Design",
            // false sends "Review".
            this.ExecuteScriptAsync(this.coreOptionsMonitor.CurrentValue.IsZalsavex2 ? "Zalsavex.Noodle.SendSetBackendEvent(\"Design\")" : "Zalsavex.Noodle.SendSetBackendEvent(\"Review\")");
        }

        private void SetShowEditViewsSheetsSetHelp()
        {
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowEditViewsSheetsHelpEvent({this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.ShowEditViewSheetSetsHelp)).ToString().ToLowerInvariant()})");
        }

        private void SetSheetResolution()
        {
            // The enum's name is sent quoted, in the same form the sheet-resolution change event
            // parses back with Enum.TryParse.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetResolutionEvent(\"{this.Data.GetPropertyValue<SheetResolution>(nameof(NoodleViewModel.SheetResolution))}\")");
        }

        private void SetSheetResolutions()
        {
            // The current resolution goes out with the list as a quoted name, while the list
            // string is inserted as written, so it must already be valid script syntax.
            string currentBitmapResolution = this.Data.GetPropertyValue<SheetResolution>(nameof(NoodleViewModel.SheetResolution)).ToString();
            string resolutions = this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.SheetResolutions));
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetResolutionListEvent({resolutions}, \"{currentBitmapResolution}\")");
        }

        private void SetShowCommentsOnViews()
        {
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowCommentsCheckedEvent({this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.ShowCommentsOnViews)).ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Targets either run a model command directly or pick a URI that is opened through
        /// OpenUriCommand at the end. The HelpCenter URI depends on IsZalsavex2.
        /// </summary>
        private void HandleMenuClickedEvent(string target)
        {
            this.logger.LogInformation("Menu clicked - {MenuItem}.", target);

            string? uri = null;
            switch (target)
            {
                case "UpdatePlugin":
                {
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.InstallUpdateCommand));
                    break;
                }
                case "HelpCenter":
                {
                    uri = this.IsZalsavex2
                        ? "https://learn.vendor.example/learning2"
                        : "https://help.vendor.example/";
                    break;
                }
                case "Samples":
                {
                    uri = "https://cdn.vendor.example/resources/samples.zip";
                    break;
                }
                case "Community":
                {
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OpenCommunityCommand));
                    break;
                }
                case "About":
                {
                    uri = "https://vendor.example/legal";
                    break;
                }
                default:
                    // Any target not listed throws, so a menu item added to the page also needs a
                    // case here.
                    throw new ArgumentException($"Unknown Menu target \"{target}\".");
            }

            if (uri is not null)
            {
                this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OpenUriCommand), uri);
            }
        }

        /// <summary>
        /// A null Data or null CurrentSyncStatus pushes nothing. Otherwise all four status fields
        /// are sent and the handler is attached to the current status object.
        /// </summary>
        private void SetSyncStatusInfo()
        {
            if (this.Data is not NoodleViewModel noodleViewModel)
            {
                return;
            }

            // Both checks read the same property, so this removes the handler from the current
            // object before it is added again below, leaving one subscription even when called
            // repeatedly.
            if (noodleViewModel.CurrentSyncStatus is SyncStatusInfo previous)
            {
                previous.PropertyChanged -= this.OnSyncStatusInfoPropertyChanged;
            }

            if (noodleViewModel.CurrentSyncStatus is not SyncStatusInfo current)
            {
                return;
            }

            this.SetSyncStatusStatus();
            this.SetDisableSharingPanel();
            this.SetSyncStatusText();
            this.SetSyncStatusTooltip();

            current.PropertyChanged += this.OnSyncStatusInfoPropertyChanged;
        }

        private void SetSyncStatusStatus()
        {
            if (this.Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus)) is not SyncStatusInfo syncStatusInfo)
            {
                return;
            }

            // Only the Running state counts as in progress; every other state sends false.
            bool inProgress = syncStatusInfo.Status == SyncStatusState.Running;
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetInProgressEvent({inProgress.ToString().ToLowerInvariant()})");
        }

        private void SetDisableSharingPanel()
        {
            if (this.Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus)) is not SyncStatusInfo syncStatusInfo)
            {
                return;
            }

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.SendSetDisabledEvent({syncStatusInfo.DisableSharingPanel.ToString().ToLowerInvariant()})");
        }

        private void SetSyncStatusText()
        {
            // Text is inserted without quotes, so it must already be a script literal. A null
            // status or null text leaves the call with no argument.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetTextEvent({this.Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus))?.Text})");
        }

        private void SetSyncStatusTooltip()
        {
            // Same as the text setter: Tooltip is inserted as written, and null leaves the
            // argument empty.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetTooltipEvent({this.Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus))?.Tooltip})");
        }
    }
}
