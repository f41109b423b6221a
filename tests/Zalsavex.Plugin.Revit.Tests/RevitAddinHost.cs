using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using Backend.StandIn;
using Cognito.StandIn;
using Microsoft.AspNetCore.Builder;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using System.Text.Json.Nodes;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Automation;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Import;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.Revit.UI.Abstractions;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Revit.Tests;

/// <summary>
/// The add-in as Revit runs it, as far as this machine can: a Revit stand-in session, the backend stand-in on free ports
/// of 127.0.0.1 with a signed-in user, and the plug-in host (its settings pointing at that backend) with the
/// services PluginApplication.OnStartup registers. OnStartup itself cannot run here (it captures WPF's Dispatcher, and
/// the Windows Desktop runtime is not on this machine), so the registrations are the same list, with the two that need
/// WPF given their plain parts: the main-thread dispatcher runs on the calling thread, and the WPF pane and ribbon
/// (ZalsavexPane, ZalsavexRibbonPanel) are left out.
/// </summary>
public sealed class RevitAddinHost : IDisposable
{
    public const string User = "ann@example.com";
    public const string Password = "secret";

    private readonly WebApplication backend;

    public RevitAddinHost()
    {
        Folder = Directory.CreateTempSubdirectory("zalsavex-revit-").FullName;
        int apiPort = FreePort(), grpcPort = FreePort();
        backend = BackendProgram.Build(
        [
            $"--Backend:Port={apiPort}",
            $"--Backend:GrpcPort={grpcPort}",
            $"--Backend:ReleasesFolder={Path.Combine(Folder, "releases")}",
            $"--Backend:SeedUsers:0={User}:{Password}:Ann Lee",
            "--Logging:LogLevel:Default=Warning",
        ]);
        backend.StartAsync().GetAwaiter().GetResult();
        var api = $"http://127.0.0.1:{apiPort}";
        var grpc = $"http://127.0.0.1:{grpcPort}";
        Session = RevitSession.Start();

        // Beside the add-in, as PluginApplication keeps it: the add-in's content/ is found from its folder.
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "revit-settings.json");
        File.WriteAllText(settingsPath, new JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = new JsonObject
            {
                ["ApiEndpoint"] = api,
                ["HiveEndpoint"] = api,
                ["GrpcEndpoint"] = grpc,
                ["GrpcWriteEndpoint"] = grpc,
                ["NotificationEndpoint"] = api,
                ["InstallerReleasesRepositoryUrl"] = api + "/releases",
                ["EnableTelemetry"] = false,
            },
        }.ToJsonString());

        var settings = new PluginHostSettings
        {
            App = "Revit",
            Version = new Version(1, 0, 0),
            HostApplicationVersion = $"Revit {Session.Application.ControlledApplication.VersionBuild}",
            SettingPath = settingsPath,
            AdditionalOptions = [typeof(RevitPluginOptions)],
            LoggingSettings = new LoggingSettings { LogFileDirectory = Folder, LogFileName = "RevitPlugin", TelemetryPluginName = "Revit2024" },
        };

        var builder = PluginHost.CreatePluginHostBuilder(settings);
        builder.Services
            .AddSingleton(Session.UIControlledApplication)
            .AddSingleton<IMainThreadDispatcher, InlineDispatcher>()
            .AddSingleton<IHostWindow, HostWindow>()
            .AddSingleton<CommentIconDragMouseHook>()
            .AddSingleton<RevitCommentEditorPluginIntegration>()
            .AddSingleton(sp => sp.GetRequiredService<RevitCommentEditorPluginIntegration>() as ICommentEditorPluginIntegration)
            .AddSingleton(sp => sp.GetRequiredService<RevitCommentEditorPluginIntegration>() as IRevitCommentEditorIntegration)
            .AddSingleton<CommentPrintSuppressionService>()
            .AddSingleton<DocumentStateManager>()
            .AddSingleton(sp => sp.GetRequiredService<DocumentStateManager>() as INoodleProjectViewModelSource)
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
            .AddSingleton<RevitAddinContentLocator>()
            .AddSingleton<RevitEventsManager>()
            .AddSingleton<StreamConnectionRecoveryHandler>()
            .AddSingleton<IStreamRecoveryHost, RevitStreamRecoveryHost>()
            .AddSingleton<StreamRecoveryManager>()
            .AddSingleton<PluginEventsManager>()
            .AddSingleton<SheetPublishingService>()
            .AddSingleton<RevitDocumentLifecycleManager>()
            .AddSingleton<RevitDocumentEvents>()
            // The WPF parts: message boxes have no factory (no test opens one) and the ribbon panel is the object
            // whose construction would have built the WPF button images.
            .AddSingleton(sp => new ModalsHelper(null!, sp.GetRequiredService<IMainThreadDispatcher>()))
            .AddSingleton(_ => (MessageBoxFactory)RuntimeHelpers.GetUninitializedObject(typeof(MessageBoxFactory)))
            .AddSingleton(_ => (ZalsavexRibbonPanel)RuntimeHelpers.GetUninitializedObject(typeof(ZalsavexRibbonPanel)))
            .AddTransient<StreamTaskScheduler>()
            .AddTransient<StreamProgressReporter>()
            .AddExtractors()
            .AddConverters();
        PluginHost.Instance.BuildAndStart(builder);

        // The comment editor is created before Revit's context exists, so it takes the add-in's own path for runs
        // without Revit's UI: no Win32 mouse hook (user32) and no view events.
        Get<RevitCommentEditorPluginIntegration>();
        Integration.RevitContext.Initialize(Session.UIControlledApplication);

        // Signed in as the plug-in manager saves what the backend's login page hands on.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = client.PostAsync(api + "/desktop-login?v=2",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = User, ["password"] = Password })).GetAwaiter().GetResult().Headers.Location!;
        var credentials = JsonSerializer.Deserialize<UserCredentials>(HttpUtility.ParseQueryString(redirect.Query)["authInfo"]!,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        UserCredentialsHelper.SaveAndEncrypt(credentials!);
        Assert.True(Get<IAuthFlow>().Login(launchBrowser: false).GetAwaiter().GetResult());
    }

    /// <summary>This run's own temp folder and sign-in store, apart from the user's.</summary>
    [ModuleInitializer]
    internal static void UsePrivateFolders()
    {
        var temp = Path.Combine(Path.GetTempPath(), "zalsavex-revit-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable(CognitoUserStore.PathVariable, Path.Combine(temp, "cognito", "store.json"));
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318");
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public string Folder { get; }

    public RevitSession Session { get; }

    public T Get<T>() where T : class => PluginHost.Instance.GetService<T>();

    /// <summary>PluginFacade.Initialize's subscriptions to Revit's and the plug-in's events (once).</summary>
    public void SubscribeStartupEvents()
    {
        lock (this)
        {
            if (!subscribed)
            {
                Get<RevitEventsManager>().SubscribeRevitAppEvents();
                Get<PluginEventsManager>().SubscribePluginEvents();
                subscribed = true;
            }
        }
    }

    private bool subscribed;

    /// <summary>Opens a copy of a test document of its own (Revit would hand back the open document of the same file).</summary>
    public Autodesk.Revit.DB.Document Open(string name)
    {
        var copy = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(name)}-{Guid.NewGuid():N}.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", name), copy);
        return Session.OpenAndActivate(copy).Document;
    }

    public void Dispose()
    {
        try
        {
            PluginHost.Instance.Stop();
        }
        finally
        {
            backend.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)backend).Dispose();
        }
    }

    private sealed class InlineDispatcher : IMainThreadDispatcher
    {
        public void Invoke(Action action) => action();

        public T Invoke<T>(Func<T> function) => function();
    }
}

[CollectionDefinition(nameof(RevitAddinHost))]
public sealed class RevitAddinHostCollection : ICollectionFixture<RevitAddinHost>
{
}
