/*
 * Connects a view model to a web app hosted in a WebView2 side panel. Model state goes into the
 * page as JavaScript calls, and messages the page posts come back as view model commands run by
 * name. Change notifications from the view model, and from its current sync status object, each
 * map to a setter that builds one script call. RefreshView runs all of these setters at once.
 * Scripts are dropped until the page reports it is ready, and that ready message triggers a full
 * refresh. Unrecognized page events and the active project's data go to a companion project view.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Web.WebView2.Core;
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

namespace Zalsavex.Plugin.UI.Views;

/// <summary>
/// Hosts the Noodle web app that contains the UI for the side-panel.
/// </summary>
public class NoodleView : IDisposable
{
    /// <summary>
    /// Relative path to the web app's entry page inside the plugin's files.
    /// </summary>
    public const string NoodleAppPath = @"noodle-plugin-app\index.html";

    #region Data Members

    /// <summary>
    /// Owns the WebView2 control. It is created in the constructor and disposed in Dispose, and
    /// every script and navigation goes through it.
    /// </summary>
    private readonly WebViewHost webViewHost;
    /// <summary>
    /// Companion view for the active project. It receives the view model's ActiveProjectViewModel
    /// and any page event that the main switch does not handle.
    /// </summary>
    private readonly NoodleProjectView projectView;
    private readonly WebAppUriProvider webAppUriProvider;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly ILogger<NoodleView> logger;
    /// <summary>
    /// Set once at the start of Dispose. Every handler and setter checks it first, so callbacks
    /// that arrive later do nothing.
    /// </summary>
    private bool disposed;
    private readonly NoodleAppInteractionObserver noodleAppInteractionObserver;
    /// <summary>
    /// Gates ExecuteScriptAsync. It becomes true on the page's ready event and false again whenever
    /// ReloadNoodleForCurrentBackend navigates, so scripts aimed at a page that is still loading
    /// are discarded rather than queued.
    /// </summary>
    private bool isNoodleAppReady;
    /// <summary>
    /// Backing field for Data. It is cleared to null at the end of Dispose.
    /// </summary>
    private object data;

    #endregion

    #region Properties

    /// <summary>
    /// The WinForms control that hosts the web view, for the caller to place in its panel.
    /// </summary>
    public System.Windows.Forms.Control Content => webViewHost.Content;

    /// <summary>
    /// The underlying <see cref="Plugin.UI.WebViewHost"/>.
    /// </summary>
    public WebViewHost WebViewHost => webViewHost;

    /// <summary>
    /// Reads CurrentValue on each access, so it follows changes to the options without caching.
    /// </summary>
    public bool IsZalsavex2 => coreOptionsMonitor.CurrentValue.IsZalsavex2;

    /// <summary>
    /// Data context. Setting it moves the PropertyChanged subscription from the old value to the
    /// new one, then pushes the full state to the page.
    /// </summary>
    public object Data
    {
        get => data;
        set
        {
            // After Dispose, a new value is ignored so that no handler is attached to an object
            // that will never be detached.
            if (disposed)
            {
                return;
            }

            // Check if the value is different
            if (data == value)
            {
                // The comparison is reference equality on object. Assigning the same instance
                // again neither resubscribes nor refreshes.
                return;
            }

            // Unsubscribe from the current data if it supports property change notifications
            if (data is INotifyPropertyChanged oldNotifyPropertyChanged)
            {
                oldNotifyPropertyChanged.PropertyChanged -= OnModelPropertyChanged;
            }

            // Update the data
            data = value;

            // Subscribe from the new data if it supports property change notifications
            if (data is INotifyPropertyChanged newNotifyPropertyChanged)
            {
                newNotifyPropertyChanged.PropertyChanged += OnModelPropertyChanged;
            }

            // Only a NoodleViewModel carries an active project. Any other data type leaves the
            // project view's data as it was.
            if (data is NoodleViewModel noodleViewModel)
            {
                projectView.Data = noodleViewModel.ActiveProjectViewModel;
            }

            // Update UI based on the data
            RefreshView();
        }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="NoodleView"/> class.
    /// </summary>
    /// <param name="data">The data context for the Noodle view.</param>
    /// <param name="uriProvider"></param>
    /// <param name="environmentProvider"></param>
    /// <param name="logger"></param>
    /// <param name="coreOptionsMonitor"></param>
    public NoodleView(NoodleViewModel data, WebAppUriProvider uriProvider, WebView2EnvironmentProvider environmentProvider, ILogger<NoodleView> logger, IOptionsMonitor<CorePluginOptions> coreOptionsMonitor, NoodleAppInteractionObserver noodleAppInteractionObserver)
    {
        // Dependencies are stored before any view work, because the setters reached through the
        // Data assignment below read the options and the URI provider.
        webAppUriProvider = uriProvider;
        this.coreOptionsMonitor = coreOptionsMonitor;
        this.noodleAppInteractionObserver = noodleAppInteractionObserver;
        this.logger = logger;

        // The project view is given this instance so it can push its own scripts through this
        // view.
        this.projectView = new NoodleProjectView(this, coreOptionsMonitor);

        // Initialize the WebView2 component
        this.webViewHost = new WebViewHost(
            coreOptionsMonitor.CurrentValue.IsZalsavex2 ? uriProvider.NoodleZalsavex2() : uriProvider.NoodleZalsavex1(),
            null,
            environmentProvider,
            logger,
            false);

        // The observer is bound only after the host exists, since it attaches to that host.
        noodleAppInteractionObserver.Bind(webViewHost);

        // Set the data context which may trigger updates to the web view
        Data = data;

        // Messenger registrations are keyed by this instance. The dev tools request is ignored
        // unless it targets the Noodle app.
        Messenger.Register<OpenWebViewDevToolsMessage>(this, m =>
        {
            if (m.App == UIWebApp.Noodle)
            {
                webViewHost.ShowDevTools();
            }
        });

        // A backend switch reloads the page from the URL for the newly selected backend. The ready
        // flag is reset as part of that reload.
        Messenger.Register<BackendChangedMessage>(this, msg =>
        {
            ReloadNoodleForCurrentBackend();
        });

        // The host is told whether the panel is visible so it can scale its memory use down while
        // the panel is hidden.
        Messenger.Register<NoodlePanelVisibilityChangedMessage>(this, m =>
        {
            // Reduce memory usage while the docked panel is hidden
            webViewHost.SetMemoryUsageActive(m.IsVisible);
        });

        // These two page events are subscribed after the initial Data assignment. The page cannot
        // be ready yet at that point, so the first refresh only sets the background color and
        // drops its scripts.
        webViewHost.WebMessageReceived += OnWebMessageReceived;
        webViewHost.NavigationCompleted += OnNavigationCompleted;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Releases all resources used by the <see cref="NoodleView"/> class.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return at once, so Dispose can be called more than once.
        if (disposed)
        {
            return;
        }

        // The flag is set before any teardown, so a handler that fires during teardown returns
        // early.
        disposed = true;

        // Unsubscribe from the data context if it raises property changed notifications
        if (data is INotifyPropertyChanged notifyPropertyChanged)
        {
            notifyPropertyChanged.PropertyChanged -= OnModelPropertyChanged;
        }

        // The sync status handler is attached by SetSyncStatusInfo to the view model's current
        // status object, so it is removed here from that same object.
        if (Data is NoodleViewModel noodleViewModel)
        {
            SyncStatusInfo syncStatusInfo = noodleViewModel.CurrentSyncStatus;

            if (syncStatusInfo != null)
            {
                syncStatusInfo.PropertyChanged -= OnSyncStatusInfoPropertyChanged;
            }
        }

        // Unsubscribe from event handlers
        webViewHost.WebMessageReceived -= OnWebMessageReceived;
        // Handlers are removed before the host is disposed, so no event reaches this view through
        // a disposed host.
        webViewHost.NavigationCompleted -= OnNavigationCompleted;

        // Dispose of the WebView2 component
        webViewHost.Dispose();

        data = null;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Notifies the WebView host that attachment to the parent visual tree has completed.
    /// </summary>
    public void NotifyHostAttached()
    {
        // Passed straight to the host once the control has been placed in its parent.
        webViewHost.NotifyHostAttached();
    }

    /// <summary>
    /// Loads the Noodle app URL for the backend selected in the core options, on the UI thread
    /// when called from another thread.
    /// </summary>
    public void ReloadNoodleForCurrentBackend()
    {
        // Local function so the same steps can run either directly or marshaled to the control's
        // thread.
        void navigate()
        {
            // Checked again inside the function, because a call queued with BeginInvoke can run
            // after Dispose.
            if (disposed)
            {
                return;
            }

            // Cleared before navigating, so scripts sent while the new page loads are dropped
            // until it posts its ready event.
            isNoodleAppReady = false;

            string url = coreOptionsMonitor.CurrentValue.IsZalsavex2
                ? webAppUriProvider.NoodleZalsavex2()
                : webAppUriProvider.NoodleZalsavex1();

            webViewHost.Navigate(url);
        }

        if (disposed)
        {
            return;
        }

        // The call is marshaled only when the control has a window handle and the caller is on
        // another thread. Without a handle, BeginInvoke cannot be used, so navigation runs on the
        // calling thread.
        if (webViewHost.Content.IsHandleCreated && webViewHost.Content.InvokeRequired)
        {
            webViewHost.Content.BeginInvoke(new Action(navigate));
        }
        else
        {
            navigate();
        }
    }

    /// <summary>
    /// Sends script to the page only after the ready event. Earlier calls are discarded, which is
    /// why the ready event triggers a full RefreshView.
    /// </summary>
    public void ExecuteScriptAsync(string script)
    {
        if (disposed)
        {
            return;
        }

        if (isNoodleAppReady)
        {
            webViewHost.ExecuteAsync(script);
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles property change notifications from the data context.
    /// </summary>
    private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // Each recognized property name runs the setter for that part of the page. Any other name
        // is ignored.
        switch (e.PropertyName)
        {
            // App name and plugin version travel together in one script call, so a change to
            // either resends both.
            case nameof(NoodleViewModel.DesignAppName):
            case nameof(NoodleViewModel.PluginVersion):
                SetDesignAppNameAndPluginVersion();
                break;
            case nameof(NoodleViewModel.User):
                SetUser();
                break;
            case nameof(NoodleViewModel.ActivePanel):
                SetActivePanel();
                break;
            case nameof(NoodleViewModel.IsLightTheme):
                SetTheme();
                break;
            case nameof(NoodleViewModel.IsUpdateAvailable):
                SetUpdateAvailable();
                break;
            case nameof(NoodleViewModel.IsDeprecated):
                SetDeprecated();
                break;
            // The when clause limits the hand-off to a NoodleViewModel context. The project view
            // then pushes its own state.
            case nameof(NoodleViewModel.ActiveProjectViewModel) when Data is NoodleViewModel noodleViewModel:
                projectView.Data = noodleViewModel.ActiveProjectViewModel;
                break;
            case nameof(NoodleViewModel.Organizations):
                SetOrganizations();
                break;
            // A new sync status object needs its handler moved and its values resent, which
            // SetSyncStatusInfo does.
            case nameof(NoodleViewModel.CurrentSyncStatus):
                SetSyncStatusInfo();
                break;
            case nameof(NoodleViewModel.ShowEditViewSheetSetsHelp):
                SetShowEditViewsSheetsSetHelp();
                break;
            case nameof(NoodleViewModel.SheetResolutions):
                SetSheetResolutions();
                break;
            // A selection change sends only the selected value. SheetResolutions, handled just
            // above, resends the list together with the selection.
            case nameof(NoodleViewModel.SheetResolution):
                SetSheetResolution();
                break;
            case nameof(NoodleViewModel.ShowCommentsOnViews):
                SetShowCommentsOnViews();
                break;
        }
    }

    private void OnSyncStatusInfoPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // Changes inside the current sync status object map to one status bar or sharing panel
        // setter each. Any other property name is ignored.
        switch (e.PropertyName)
        {
            case nameof(SyncStatusInfo.Status):
                SetSyncStatusStatus();
                break;
            case nameof(SyncStatusInfo.DisableSharingPanel):
                SetDisableSharingPanel();
                break;
            case nameof(SyncStatusInfo.Text):
                SetSyncStatusText();
                break;
            case nameof(SyncStatusInfo.Tooltip):
                SetSyncStatusTooltip();
                break;
        }
    }

    /// <summary>
    /// Handles messages received from the web view control.
    /// </summary>
    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // ConvertWebMessage gives a dynamic object, or null when nothing usable was posted.
        // Members such as EventName and Data are resolved at run time.
        dynamic message = WebViewHost.ConvertWebMessage(e);

        if (message == null)
        {
            return;
        }

        dynamic parsed = message;
        dynamic eventName = parsed.EventName;

        // The switch on the dynamic event name compares it as a string against each case below.
        switch (eventName)
        {
            // The page is now ready to take scripts. State sent before this point was dropped, so
            // the full state is pushed here, and the loaded message is broadcast again.
            case "noodleAppReadyEvent":
                isNoodleAppReady = true;
                RefreshView();
                NotifyNoodlePageLoaded();
                break;

            case "noodleSignOutEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "SignOut");

                // TryExecuteCommandIfCan runs the named command of the data context. It takes an
                // optional argument, as in the cases below.
                Data.TryExecuteCommandIfCan("SignOutCommand");
                break;

            case "noodleSignInEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "SignIn");

                Data.TryExecuteCommandIfCan("SignInCommand");
                break;

            case "noodleMenuClickedEvent":
                HandleMenuClickedEvent(parsed.Data.Target);
                break;

            case "noodleOrganizationChangeEvent":
                // An organization id that does not parse as a Guid is ignored, and no command
                // runs.
                if (Guid.TryParse(parsed.Data.OrganizationId, out Guid organizationId))
                {
                    Data.TryExecuteCommandIfCan("OrganizationChangeCommand", organizationId);
                }
                break;

            case "noodleBackendSwitchEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "SwitchBackend");
                Data.TryExecuteCommandIfCan("SwitchBackendCommand");
                break;

            case "noodleSharingPanelStatusBarRefreshClickedEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "Refresh");

                Data.TryExecuteCommandIfCan("RefreshCommand");
                break;

            case "noodleDownloadUpdateClickedEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "DownloadUpdate");

                Data.TryExecuteCommandIfCan("DownloadUpdateInstallerCommand");
                break;

            case "noodleDownloadLatestReleaseClickedEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "DownloadLatestRelease");

                Data.TryExecuteCommandIfCan("InstallLatestReleaseCommand");
                break;

            case "noodleSheetResolutionChangeEvent":
                // The value must match a SheetResolution member name, for example the text of one
                // of the names SetSheetResolutions sends. A value that does not parse is ignored.
                if (Enum.TryParse(parsed.Data.Value, out SheetResolution sheetResolution))
                {
                    Data.TryExecuteCommandIfCan("ChangeSheetResolutionCommand", sheetResolution);
                }
                break;

            case "noodleBackToPublishingClickedEvent":
                // The type pattern requires a real boolean in the message. If the flag is missing
                // or of another type, nothing is logged or run.
                if (parsed.Data.IsDontShowAgain is bool isDontShowAgain)
                {
                    logger.LogInformation("Menu clicked - {MenuItem}.", "BackToPublishing");

                    Data.TryExecuteCommandIfCan("BackToPublishingCommand", isDontShowAgain);
                }
                break;

            case "noodlePrintSettingsClickedEvent":
                logger.LogInformation("Menu clicked - {MenuItem}.", "PrintSettings");

                Data.TryExecuteCommandIfCan("PrintSettingsCommand");
                break;

            case "noodleShowCommentsChangeEvent":
                Data.TryExecuteCommandIfCan("ShowCommentsOnViewsCommand");
                break;

            case "linkClickedEvent":
                // Only a string URL opens a link. Other values are ignored.
                if (parsed.Data.Url is string url)
                {
                    logger.LogInformation("Menu clicked - {MenuItem}.", "Link");

                    Data.TryExecuteCommandIfCan("OpenUriCommand", url);
                }
                break;

            case "copyrightClickedEvent":
                Data.TryExecuteCommandIfCan("CopyrightClickedCommand");
                break;

            // Handle any other message types from projects tab using the project view. This structure allows for
            // future expansion and keeps the project view event handling contained.
            default:
                // Events not matched above go to the project view with the whole parsed message.
                projectView.HandleWebAppEvent(eventName, parsed);
                break;
        }
    }

    /// <summary>
    /// Handles navigation completed events from the web view control.
    /// </summary>
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // SetTheme runs on every completed navigation, even a failed one, so the control's
        // background color matches the theme. Its script is dropped while the page is not ready.
        SetTheme();

        if (e.IsSuccess)
        {
            // Sent only for a successful navigation. Listeners may receive this message both here
            // and on the page's ready event.
            NotifyNoodlePageLoaded();
        }
    }

    private static void NotifyNoodlePageLoaded()
    {
        Messenger.Send(new NoodlePageLoadedMessage());
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Sends all UI to the webview control.
    /// </summary>
    private void RefreshView()
    {
        if (disposed)
        {
            return;
        }

        // SetActivePanel runs last, after the project view has pushed its state. It only sends
        // when no project is active.
        SetTheme();
        SetDesignAppNameAndPluginVersion();
        SetUser();
        SetDeprecated();
        SetUpdateAvailable();
        SetSyncStatusInfo();
        SetOrganizations();
        SetBackend();
        SetShowEditViewsSheetsSetHelp();
        SetShowCommentsOnViews();
        SetSheetResolutions();

        projectView.RefreshView();

        SetActivePanel();
    }

    /// <summary>
    /// Sends theme to the webview control.
    /// </summary>
    private void SetTheme()
    {
        bool isLightTheme = Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsLightTheme));

        // The host control's background is set directly, so it matches the theme even while the
        // page is not ready and the script below is dropped.
        webViewHost.Content.BackColor = isLightTheme ? Color.White : Color.Black;

        ExecuteScriptAsync(isLightTheme ? "Zalsavex.SetTheme(true)" : "Zalsavex.SetTheme(false)");
    }

    /// <summary>
    /// Sends design app name and plugin version to the webview control.
    /// </summary>
    private void SetDesignAppNameAndPluginVersion()
    {
        string designAppName = Data.GetPropertyValue<string>(nameof(NoodleViewModel.DesignAppName));
        string pluginVersion = Data.GetPropertyValue<string>(nameof(NoodleViewModel.PluginVersion));

        // Both values are placed inside double quotes as JavaScript string arguments.
        ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAppNameEvent(\"{designAppName}\", \"{pluginVersion}\")");
    }

    /// <summary>
    /// Sends user to the webview control.
    /// </summary>
    private void SetUser()
    {
        DomainUser user = Data.GetPropertyValue<DomainUser>(nameof(NoodleViewModel.User));
        // The user is serialized to JSON and passed as an object literal argument.
        string userJson = DomainToJsonConverter.SerializeUser(user);
        ExecuteScriptAsync("Zalsavex.Noodle.SendSetNoodleUserEvent(" + userJson + ")");
    }

    /// <summary>
    /// Sends active panel to the webview control.
    /// </summary>
    private void SetActivePanel()
    {
        // Only sent while no project is active
        if (!(Data is NoodleViewModel noodleViewModel) || noodleViewModel.ActiveProjectViewModel != null)
        {
            return;
        }

        // Sent as a quoted string id, for example SendSetActivePanelIdEvent("x") when ActivePanel
        // is "x".
        string activePanel = noodleViewModel.ActivePanel;

        ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActivePanelIdEvent(\"{activePanel}\")");
    }

    /// <summary>
    /// Sends whether an update is available to the webview control.
    /// </summary>
    private void SetUpdateAvailable()
    {
        bool isUpdateAvailable = Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsUpdateAvailable));

        // bool.ToString gives "True" or "False", and lowercasing turns these into the JavaScript
        // literals true and false.
        ExecuteScriptAsync("Zalsavex.Noodle.SendSetUpdateAvailableEvent(" +
            isUpdateAvailable.ToString().ToLowerInvariant() + ")");
    }

    /// <summary>
    /// Sends whether is the plugin is deprecated to the webview control.
    /// </summary>
    private void SetDeprecated()
    {
        bool isDeprecated = Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsDeprecated));

        ExecuteScriptAsync("Zalsavex.Noodle.SendSetUpdateRequiredEvent(" +
            isDeprecated.ToString().ToLowerInvariant() + ")");
    }

    /// <summary>
    /// Updates the organization list in the web view.
    /// </summary>
    private void SetOrganizations()
    {
        if (!(Data is NoodleViewModel noodleViewModel))
        {
            return;
        }

        ObservableCollection<DomainOrganization> organizations = noodleViewModel.Organizations;

        // An empty collection is sent as an empty array literal and not serialized.
        if (organizations.Count <= 0)
        {
            ExecuteScriptAsync("Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent([])");
        }
        else
        {
            string organizationsJson = DomainToJsonConverter.SerializeOrganizations(organizations);

            // When the active project has an organization id, that id is passed as a second,
            // quoted argument, presumably so the page can mark the project's organization.
            // Otherwise only the list is sent.
            if (projectView.Data?.OrganizationId != null)
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent({organizationsJson}, \"{projectView.Data.OrganizationId}\")");
            }
            else
            {
                ExecuteScriptAsync("Zalsavex.Noodle.SendSetAlmetiaOrganizationListEvent(" + organizationsJson + ")");
            }
        }
    }

    /// <summary>
    /// Sends backend to the web view.
    /// </summary>
    private void SetBackend()
    {
        // A Zalsavex2 backend is reported as "Design" and any other as "Review".
        ExecuteScriptAsync(coreOptionsMonitor.CurrentValue.IsZalsavex2
                               ? "Zalsavex.Noodle.SendSetBackendEvent(\"Design\")" : "Zalsavex.Noodle.SendSetBackendEvent(\"Review\")");
    }

    /// <summary>
    /// Update UI based on <see cref="NoodleViewModel.ShowEditViewSheetSetsHelp"/> property.
    /// </summary>
    private void SetShowEditViewsSheetsSetHelp()
    {
        bool showEditViewSheetSetsHelp =
            Data.GetPropertyValue<bool>(nameof(NoodleViewModel.ShowEditViewSheetSetsHelp));

        ExecuteScriptAsync("Zalsavex.Noodle.SendSetShowEditViewsSheetsHelpEvent(" +
                           showEditViewSheetSetsHelp.ToString().ToLowerInvariant() + ")");
    }

    /// <summary>
    ///  Invoked when <see cref="NoodleViewModel.SheetResolution"/> has changed.
    /// </summary>
    private void SetSheetResolution()
    {
        SheetResolution sheetResolution = Data.GetPropertyValue<SheetResolution>(nameof(NoodleViewModel.SheetResolution));

        ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetResolutionEvent(\"{sheetResolution}\")");
    }

    /// <summary>
    /// Update UI based on <see cref="NoodleViewModel.SheetResolutions"/> property.
    /// </summary>
    private void SetSheetResolutions()
    {
        // The selection is sent by its enum name, the same form the page posts back in
        // noodleSheetResolutionChangeEvent.
        string sheetResolution = Data.GetPropertyValue<SheetResolution>(nameof(NoodleViewModel.SheetResolution)).ToString();

        // SheetResolutions is read as a string holding JSON and inserted unquoted as the first
        // argument, followed by the quoted current selection.
        string sheetResolutionsJson = Data.GetPropertyValue<string>(nameof(NoodleViewModel.SheetResolutions));

        ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetResolutionListEvent({sheetResolutionsJson}, \"{sheetResolution}\")");
    }

    /// <summary>
    /// Update UI based on <see cref="NoodleViewModel.ShowCommentsOnViews"/> property.
    /// </summary>
    private void SetShowCommentsOnViews()
    {
        bool showCommentsOnViews = Data.GetPropertyValue<bool>(nameof(NoodleViewModel.ShowCommentsOnViews));

        ExecuteScriptAsync("Zalsavex.Noodle.SendSetShowCommentsCheckedEvent(" +
                           showCommentsOnViews.ToString().ToLowerInvariant() + ")");
    }

    /// <summary>
    /// Handles menu clicked event.
    /// </summary>
    private void HandleMenuClickedEvent(string target)
    {
        // Every target is logged before the switch, including one that then throws.
        logger.LogInformation("Menu clicked - {MenuItem}.", target);

        // Stays null for targets that run a command. Only targets that set it open a link after
        // the switch.
        string url = null;

        switch (target)
        {
            case "UpdatePlugin":
                Data.TryExecuteCommandIfCan("InstallUpdateCommand");

                break;
            case "HelpCenter":
                // The help address depends on which backend is selected in the options.
                url = IsZalsavex2 ? "https://learning.vendor.example/learning2" : "https://help.vendor.example/";

                break;
            case "Samples":
                url = "https://cdn.vendor.example/resources/samples.zip";

                break;
            case "Community":
                Data.TryExecuteCommandIfCan("OpenCommunityCommand");

                break;
            case "About":
                url = "https://vendor.example/legal";

                break;
            default:
                // A target not listed here throws, and no command runs for it.
                throw new ArgumentException($"Unknown Menu target \"{target}\".");
        }

        // A single OpenUriCommand call covers every target that chose an address.
        if (url != null)
        {
            Data.TryExecuteCommandIfCan("OpenUriCommand", url);
        }
    }

    /// <summary>
    /// Applies sync status changes to UI.
    /// </summary>
    private void SetSyncStatusInfo()
    {
        if (!(Data is NoodleViewModel noodleViewModel))
        {
            return;
        }

        // The handler is removed and then added back to the current status object, so that object
        // ends up with exactly one subscription however often this runs.
        SyncStatusInfo oldSyncStatusInfo = noodleViewModel.CurrentSyncStatus;

        if (oldSyncStatusInfo != null)
        {
            oldSyncStatusInfo.PropertyChanged -= OnSyncStatusInfoPropertyChanged;
        }

        SyncStatusInfo newSyncStatusInfo = noodleViewModel.CurrentSyncStatus;

        // With no status object there is nothing to send and no handler to attach.
        if (newSyncStatusInfo == null)
        {
            return;
        }

        SetSyncStatusStatus();
        SetDisableSharingPanel();
        SetSyncStatusText();
        SetSyncStatusTooltip();

        // The handler is attached after the four values are sent, so later changes to single
        // properties go through OnSyncStatusInfoPropertyChanged.
        newSyncStatusInfo.PropertyChanged += OnSyncStatusInfoPropertyChanged;
    }

    private void SetSyncStatusStatus()
    {
        // Returns without sending when the context has no sync status object.
        if (!(Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus)) is SyncStatusInfo syncStatusInfo))
        {
            return;
        }

        // Only the Syncing state counts as in progress. Every other state sends false.
        bool inProgress = syncStatusInfo.Status == SyncStatusState.Syncing;

        ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetInProgressEvent({inProgress.ToString().ToLowerInvariant()})");
    }

    private void SetDisableSharingPanel()
    {
        if (!(Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus)) is SyncStatusInfo syncStatusInfo))
        {
            return;
        }

        ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.SendSetDisabledEvent({syncStatusInfo.DisableSharingPanel.ToString().ToLowerInvariant()})");
    }

    private void SetSyncStatusText()
    {
        // The text is inserted as it stands, with no quoting added here. A null status object
        // gives an empty argument.
        SyncStatusInfo s = Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus));

        ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetTextEvent({s?.Text})");
    }

    private void SetSyncStatusTooltip()
    {
        // The tooltip is inserted as it stands, in the same way as the text above.
        SyncStatusInfo s = Data.GetPropertyValue<SyncStatusInfo>(nameof(NoodleViewModel.CurrentSyncStatus));

        ExecuteScriptAsync($"Zalsavex.Noodle.SharingPanel.StatusBar.SendSetTooltipEvent({s?.Tooltip})");
    }

    #endregion
}
