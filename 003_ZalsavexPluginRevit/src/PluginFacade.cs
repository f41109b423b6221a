/*
 * Wires the plugin into Revit and reacts to plugin-wide messages. The constructor stores its
 * services and binds the print-settings command. Initialize then runs start-up in a fixed order:
 * it logs, registers the temporary-graphics server and message handlers, registers the dockable
 * pane, sends the current theme, and starts settings sync and event subscriptions. It then starts
 * a background login, resolves host services, runs the late-load handler and sets up the
 * automation API. Shutdown disposes the views and undoes the event subscriptions. The deletion
 * handlers reset every streaming state tied to a deleted project or asset, and warn only when the
 * active document's selection is hit.
 */
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Resources;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Api;
using Zalsavex.Plugin.Revit.Automation;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using RevitApp = Autodesk.Revit.UI.UIControlledApplication;

namespace Zalsavex.Plugin.Revit
{
    internal class PluginFacade
    {
        // Constructor
        // -----------
        public PluginFacade(
            LateLoadHandler lateLoadHandler,
            IAuthFlow authFlow,
            RevitEventsManager revitEventsManager,
            PluginEventsManager pluginEventsManager,
            ExternalEventsOrchestratorService externalEvents,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            IRevitCommentEditorIntegration revitCommentEditorIntegration,
            RevitTemporaryGraphicsHandler temporaryGraphicsHandler,
            ZalsavexPane zalsavexPane,
            DocumentStateManager documentStateManager,
            ModalsHelper modalsHelper,
            IUserSettingsSyncManager userSettingsSyncManager,
            ZalsavexAutomationApi zalsavexAutomationApi,
            ISyncRequestsDispatcher syncRequestsDispatcher,
            ILogger<PluginFacade> logger)
        {
            this.lateLoadHandler = lateLoadHandler.ThrowIfNull(nameof(lateLoadHandler));
            this.authFlow = authFlow.ThrowIfNull(nameof(authFlow));
            this.revitEventsManager = revitEventsManager.ThrowIfNull(nameof(revitEventsManager));
            this.pluginEventsManager = pluginEventsManager.ThrowIfNull(nameof(pluginEventsManager));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
            this.temporaryGraphicsHandler = temporaryGraphicsHandler.ThrowIfNull(nameof(temporaryGraphicsHandler));
            this.zalsavexPane = zalsavexPane.ThrowIfNull(nameof(zalsavexPane));
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.userSettingsSyncManager = userSettingsSyncManager.ThrowIfNull(nameof(userSettingsSyncManager));
            this.zalsavexAutomationApi = zalsavexAutomationApi.ThrowIfNull(nameof(zalsavexAutomationApi));
            this.logger = logger.ThrowIfNull(nameof(logger));
            syncRequestsDispatcher.ThrowIfNull(nameof(syncRequestsDispatcher));

            // A single external event is created here and captured by the command, so every press
            // of print settings reuses it.
            ActionExternalEvent externalEvent = new();
            zalsavexPane.NoodleViewModel.PrintSettingsCommand = new RelayCommand(() =>
            {
                var documentState = documentStateManager.Active;

                // With no active document the print check is skipped and the dialog is requested
                // directly; a failed check shows the warning on a thread-pool task so the command
                // handler returns at once.
                if (documentState != null && !documentState.SheetSetManager.TryEnsurePrintAvailable())
                {
                    Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
                    return;
                }

                // The dialog is queued through the external event rather than called directly from
                // the command handler.
                externalEvent.Raise(() => externalEvents.ShowEditPrintOrderDialog());
            });
        }

        // Properties
        // ----------
        internal static readonly DockablePaneId ZalsavexPaneId = new DockablePaneId(new Guid("3F22AB38-7B44-4005-94EA-DBDFBD9F2E60"));

        /// <summary>
        /// Evaluated on every read: true if any command-line argument contains "run_tests" as a
        /// substring.
        /// </summary>
        internal static bool IsTestMode => Environment.GetCommandLineArgs().Any(a => a.Contains("run_tests"));
        internal static bool ProcessSelection { get; set; } = true;

        // Private members
        // ---------------
        private readonly IAuthFlow authFlow;
        private readonly RevitEventsManager revitEventsManager;
        private readonly PluginEventsManager pluginEventsManager;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        private readonly RevitTemporaryGraphicsHandler temporaryGraphicsHandler;
        private readonly IUserSettingsSyncManager userSettingsSyncManager;
        private readonly ZalsavexAutomationApi zalsavexAutomationApi;
        private readonly ILogger<PluginFacade> logger;
        
        private readonly LateLoadHandler lateLoadHandler;
        private readonly ZalsavexPane zalsavexPane;
        private readonly DocumentStateManager documentStateManager;
        private readonly ModalsHelper modalsHelper;
        
        /// <summary>
        /// Null until Initialize resolves it; Shutdown uses a null-conditional call, so disposing
        /// it is skipped if Initialize never reached that step.
        /// </summary>
        private CommentEditorView commentEditorView;

        // Public methods
        // --------------
        public void Initialize(RevitApp application, Version pluginVersion)
        {
            // Fails before anything is logged or registered, so a null application leaves no
            // partial state.
            application.ThrowIfNull(nameof(application));

            logger.LogInformation("Zalsavex plugin started, version: {PluginVersion}.", pluginVersion);
            logger.LogInformation("Plugin: {Name}, version: {Version}, build: {Build}.", application.ControlledApplication.VersionName,
                                                                                         application.ControlledApplication.VersionNumber,
                                                                                         application.ControlledApplication.VersionBuild);

            // A non-empty result is an error message; it is logged only at debug level and
            // start-up continues.
            var localizationCultureForceResult = DeveloperResourceLoadHack.ForceSpecificLocalizationCulture();
            if (!string.IsNullOrEmpty(localizationCultureForceResult))
            {
                logger.LogDebug("Failed to force specific localization culture: {ErrorMessage}.", localizationCultureForceResult);
            }

            var options = coreOptionsMonitor.CurrentValue;
            logger.LogInformation("Environment: {EnvMode}, HiveEndpoint: \"{EndPoint}\".", options.EnvMode, options.HiveEndpoint);

            // The handler is added only when the registry returns a MultiServerService; otherwise
            // graphics registration is skipped without logging. SetActiveServers with a
            // one-element array leaves this handler as the only active server of that service.
            if (Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry
                .GetService(temporaryGraphicsHandler.GetServiceId()) is MultiServerService service)
            {
                service.AddServer(temporaryGraphicsHandler);
                service.SetActiveServers(new[] { temporaryGraphicsHandler.GetServerId() });
            }

            // The handlers are registered with this instance as recipient, so they run for each
            // matching message sent after this point.
            Messenger.Register<ProjectDeletedMessage>(this, OnProjectDeleted);
            Messenger.Register<GeometryAssetDeletedMessage>(this, OnGeometryAssetDeleted);
            Messenger.Register<SheetSetAssetDeletedMessage>(this, OnSheetSetAssetDeleted);

            application.RegisterDockablePane(ZalsavexPaneId, UIStrings.MainPlugin_Title, zalsavexPane);
            // Sends the current theme once, with true meaning light, so receivers start in the
            // right theme without waiting for a change.
            Messenger.Send(new UIThemeChangedMessage(UIThemeManager.CurrentTheme != UITheme.Dark));

            userSettingsSyncManager.Start();

            revitEventsManager.SubscribeRevitAppEvents();
            pluginEventsManager.SubscribePluginEvents();
            documentStateManager.OnActiveDocumentChanged += OnDocumentChanged;
            // The login runs without opening a browser; the returned task is discarded, so
            // start-up neither waits for it nor sees its failures.
            _ = authFlow.SafeLogin(launchBrowser: false);

            // Only the comment editor view is kept, for disposal in Shutdown; the other two are
            // resolved and discarded so the host creates them during start-up.
            commentEditorView = GetServiceUnref<CommentEditorView>();
            _ = GetServiceUnref<BackendSwitchService>();
            _ = GetServiceUnref<StreamRecoveryManager>();

            lateLoadHandler.Handle();

            // A failure here is logged as a warning and does not abort start-up, since every
            // earlier step has already run.
            try
            {
                ZalsavexApiAccessor.Initialize(zalsavexAutomationApi);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unable to initialize API.");
            }
        }

        /// <summary>
        /// NoodleView is looked up from the host again here rather than stored, and disposed only
        /// if the host returns one.
        /// </summary>
        public void Shutdown()
        {
            commentEditorView?.Dispose();
            GetServiceUnref<NoodleView>()?.Dispose();

            revitCommentEditorIntegration.OnRevitShutdown();
            revitEventsManager.UnsubscribeRevitAppEvents();
            pluginEventsManager.UnsubscribePluginEvents();
            documentStateManager.OnActiveDocumentChanged -= OnDocumentChanged;
            logger.LogInformation("Plugin facade shutdown complete.");
        }

        /// <summary>
        /// Both static accessors go through PluginHost.Instance, so they only work once the host
        /// exists.
        /// </summary>
        internal static ILogger<T> GetLogger<T>() => GetServiceUnref<ILogger<T>>();
        internal static T GetService<T>() where T : class => GetServiceUnref<T>();

        // Private methods
        // ---------------
        private static T GetServiceUnref<T>() where T : class => PluginHost.Instance.GetService<T>();

        /// <summary>
        /// Disconnected projects are ignored entirely: no states are reset and no dialog is shown.
        /// </summary>
        private void OnProjectDeleted(ProjectDeletedMessage message)
        {
            if (message.Project.IsDisconnected())
                return;

            var documentState = documentStateManager.Active;
            // False when there is no active document, so the warning below appears only when the
            // deleted project is the active document's project.
            var isDeletedProject = message.Project?.Equals(documentState?.Project) == true;
            // Prefers the name carried by the message and falls back to the active document's
            // project name.
            var name = !string.IsNullOrEmpty(message.Project?.ProjectName)
                       ? message.Project.ProjectName
                       : documentState?.Project?.ProjectName;

            // Deselecting project and assets in active streaming states 
            documentStateManager.StreamingStates.Where(s => message.Project?.Equals(s.Project) == true).ForEach(s => s.Reset());

            // Streaming states of other documents were already reset above; only the active one
            // triggers a dialog.
            if (isDeletedProject)
            {
                modalsHelper.ShowOk(UIStrings.WarningDialogTitle, string.Format(UIStrings.UserMessage_ProjectWasDeleted, name));
            }
        }

        /// <summary>
        /// The warning is shown before the streaming states are updated, and only when the active
        /// document's geometry asset has the deleted id.
        /// </summary>
        private void OnGeometryAssetDeleted(GeometryAssetDeletedMessage message)
        {
            var documentState = documentStateManager.Active;

            if (documentState?.GeometryAsset.Id == message.Id)
            {
                modalsHelper.ShowOk(UIStrings.WarningDialogTitle, string.Format(UIStrings.UserMessage_SelectedAssetWasDeleted, message.Name));
            }

            // Deselecting published geometry selection in active streaming states
            documentStateManager.StreamingStates.Where(s => s.GeometryAsset.Id == message.Id).ForEach(s =>
            {
                // Publishing and streaming are turned off before the selection change is applied
                // with the AssetDeleted reason.
                s.PublishEnabled = false;
                s.StreamEnabled = false;

                s.GeometrySelection.Apply(new(AssetSelectionChangeReason.AssetDeleted, message.Id));
            });
        }

        private void OnSheetSetAssetDeleted(SheetSetAssetDeletedMessage message)
        {
            var documentState = documentStateManager.Active;

            if (documentState?.SheetSetAsset.Id == message.Id)
            {
                modalsHelper.ShowOk(UIStrings.WarningDialogTitle, string.Format(UIStrings.UserMessage_SelectedAssetWasDeleted, message.Name));
            }

            // Deselecting published sheet set selection in active streaming states
            documentStateManager.StreamingStates.Where(s => s.SheetSetAsset.Id == message.Id).ForEach(s =>
            {
                // For sheet sets the state's cancellation token source is cancelled instead of
                // clearing flags, then the selection change is applied with the AssetDeleted
                // reason.
                s.SheetSetCancellationTokenSource.Cancel();

                s.SheetSelection.Apply(new(AssetSelectionChangeReason.AssetDeleted, message.Id));
            });
        }

        /// <summary>
        /// Does nothing when no document is active.
        /// </summary>
        private void OnDocumentChanged()
        {
            var documentState = documentStateManager.Active;

            if (documentState != null)
            {
                zalsavexPane.NoodleViewModel.ActivateProjectModel();
                documentState.UpdateCommentEditorMentions();

                // With a published asset, comments come from the backend, one request per
                // published asset, each under its own token, and the method returns early. For
                // example, a published geometry asset with an unpublished sheet set sends one
                // geometry request and skips SendCommentsToNoodle. Local comments reach Noodle
                // only when nothing is published.
                if (documentState.HasPublishedAsset)
                {
                    if (documentState.GeometryAsset.IsPublished)
                        documentState.BackendCommentMonitor.RequestAlmetiaCommentsFromBackend(documentState.GeometryAsset.Id, documentState.ModelCommentsCancellationTokenSource.Token);
                    
                    if (documentState.SheetSetAsset.IsPublished)
                        documentState.BackendCommentMonitor.RequestAlmetiaCommentsFromBackend(documentState.SheetSetAsset.Id, documentState.SheetSetCommentsCancellationTokenSource.Token);

                    return;
                }

                documentState.CommentsManager.SendCommentsToNoodle();
            }
        }
    }
}
