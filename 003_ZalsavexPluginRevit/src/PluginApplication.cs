/*
 * Revit entry point that starts the plugin host. Startup first checks the WebView2 runtime. It
 * then builds host settings from the assembly's folder and version and the running Revit build,
 * and registers the plugin's services in a dependency-injection container. Finally, it builds and
 * starts the host, then resolves and initializes the facade. A startup failure sets Result to
 * Failed, logs a critical entry and shows an error dialog. Shutdown stops the facade and then the
 * host, swallowing any exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Automation;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Import;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.UI.Abstractions;
using ZalsavexPane = Zalsavex.Plugin.Revit.UI.ZalsavexPane;
using ZalsavexRibbonPanel = Zalsavex.Plugin.Revit.UI.ZalsavexRibbonPanel;
using RevitNoodleViewModelHost = Zalsavex.Plugin.Revit.UI.RevitNoodleViewModelHost;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Revit;

public class PluginApplication : ExternalApplicationBase
{
    /// <summary>
    /// Resolved against the folder containing the executing assembly when the settings path is
    /// built.
    /// </summary>
    private const string SettingsFileName = "revit-settings.json";
    private const string PluginLogFileName = "RevitPlugin";

    /// <summary>
    /// Set only after the host starts; it stays null when startup returns early or throws, which
    /// OnShutdown handles with a null-conditional call.
    /// </summary>
    private PluginFacade? pluginFacade;

    public override void OnStartup()
    {
        try
        {
            // On an unsupported runtime, a dialog is shown and startup returns without building
            // the host or changing Result.
            if (WebView2RuntimeCheck.IsUnsupported(out var unsupportedVersion))
            {
                WebView2RuntimeCheck.ShowUnsupportedDialog(unsupportedVersion!);
                return;
            }

            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var pluginVersion = Assembly.GetExecutingAssembly().GetAssemblyVersion();
            // A fixed telemetry name, independent of the Revit build reported in
            // HostApplicationVersion.
            var telemetryPluginName = "Revit2024";

            var settings = new PluginHostSettings
            {
                App = "Revit",
                Version = pluginVersion,
                HostApplicationVersion = $"Revit {Application.ControlledApplication.VersionBuild}",
                SettingPath = Path.Combine(dir!, SettingsFileName),
                AdditionalOptions = [typeof(RevitPluginOptions)],
                LoggingSettings = new LoggingSettings { LogFileName = PluginLogFileName, TelemetryPluginName = telemetryPluginName, TelemetryServiceVersion = pluginVersion.ToString() },
                AdditionalBrowserArguments = "--edge-webview-unique-window-class"
            };

            // Records the dispatcher and managed thread id of the thread running OnStartup, so
            // services given IMainThreadDispatcher refer back to that thread.
            var dispatcher = new MainThreadDispatcher(Dispatcher.CurrentDispatcher, Environment.CurrentManagedThreadId);

            var builder = PluginHost.CreatePluginHostBuilder(settings);
            // Most types are registered as singletons. The factory registrations cast the concrete
            // RevitCommentEditorPluginIntegration and DocumentStateManager singletons to
            // interfaces, so each interface and its concrete type share one instance.
            // StreamTaskScheduler and StreamProgressReporter are transient and yield a new
            // instance per resolution. AddUIServices, AddExtractors and AddConverters add further
            // registrations.
            builder.Services
                .AddSingleton(Application)
                .AddSingleton<IMainThreadDispatcher>(dispatcher)
                .AddSingleton<IHostWindow, HostWindow>()
                .AddSingleton<CommentIconDragMouseHook>()
                .AddSingleton<RevitCommentEditorPluginIntegration>()
                .AddSingleton(serviceProvider =>
                    serviceProvider.GetRequiredService<RevitCommentEditorPluginIntegration>() as ICommentEditorPluginIntegration)
                .AddSingleton(serviceProvider =>
                    serviceProvider.GetRequiredService<RevitCommentEditorPluginIntegration>() as IRevitCommentEditorIntegration)
                .AddSingleton<CommentPrintSuppressionService>()
                .AddSingleton<DocumentStateManager>()
                .AddSingleton(serviceProvider =>
                    serviceProvider.GetRequiredService<DocumentStateManager>() as INoodleProjectViewModelSource)
                .AddSingleton<INoodleViewModelHost, RevitNoodleViewModelHost>()
                .AddSingleton<RevitShapeBuilder>()
                .AddSingleton<RevitImportBridge>()
                .AddSingleton<ISyncRequestsDispatcher, RevitSyncRequestsDispatcher>()
                .AddUIServices()
                .AddSingleton<ExternalEventsOrchestratorService>()
                .AddSingleton<RevitUIAutomation>()
                .AddSingleton<ZalsavexAutomationApi>()
                .AddSingleton<RevitDocumentMetadataReader>()
                .AddSingleton<DocumentStorageSerializer>()
                .AddSingleton<ZalsavexMetadataSchema>()
                .AddSingleton<TransactionMachine>()
                .AddSingleton<RevitTransactionsService>()
                .AddSingleton<ElementFilterProvider>()
                .AddSingleton<EditModeChecker>()
                .AddSingleton<RevitTemporaryGraphicsHandler>()
                .AddSingleton<LateLoadHandler>()
                .AddSingleton<PluginFacade>()
                .AddSingleton<RevitAddinContentLocator>()
                .AddSingleton<RevitEventsManager>()
                .AddSingleton<StreamConnectionRecoveryHandler>()
                .AddSingleton<IStreamRecoveryHost, RevitStreamRecoveryHost>()
                .AddSingleton<StreamRecoveryManager>()
                .AddSingleton<PluginEventsManager>()
                .AddSingleton<SheetPublishingService>()
                .AddSingleton<ZalsavexRibbonPanel>()
                .AddSingleton<ZalsavexPane>()
                .AddSingleton<RevitDocumentLifecycleManager>()
                .AddSingleton<RevitDocumentEvents>()
                .AddTransient<StreamTaskScheduler>()
                .AddTransient<StreamProgressReporter>()
                .AddExtractors()
                .AddConverters();

            // The facade is resolved only after the host has been built and started, then
            // initialized with the Revit application and plugin version.
            PluginHost.Instance.BuildAndStart(builder);
            pluginFacade = PluginFacade.GetService<PluginFacade>();
            pluginFacade.Initialize(Application, pluginVersion);
        }
        catch (Exception ex)
        {
            // Result is set before logging so the failure is reported even if reporting throws.
            // The logger is fetched with GetServiceOrDefault and used through ?. because the host
            // may not have been built. The empty inner catch keeps reporting errors from leaving
            // OnStartup.
            Result = Result.Failed;
            try
            {
                var logger = PluginHost.Instance.GetServiceOrDefault<ILogger<PluginApplication>>();
                logger?.LogCritical(ex, "OnStartup exception.");
                TaskDialog.Show(UIStrings.ErrorDialogTitle, string.Format(ErrorMessages.Exception_MethodError, "OnStartup"));
            }
            catch
            {
            }
        }
    }

    public override void OnShutdown()
    {
        try
        {
            // The facade is shut down before the host is stopped. Any exception from either step
            // is swallowed so nothing propagates out of OnShutdown.
            pluginFacade?.Shutdown();
            PluginHost.Instance.Stop();
        }
        catch
        {
        }
    }
}
