using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Import;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.Revit.UI.Abstractions;
using Zalsavex.Plugin.Tests;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Revit.Tests;

/// <summary>
/// The add-in's classes below the step where WPF is first needed (PluginApplication.OnStartup can't be compiled here:
/// it takes WPF's dispatcher and registers the WPF pane). The backend stand-in runs on free ports of 127.0.0.1 with a
/// user signed in as the plug-in manager saves the login page's answer; a Revit stand-in session has a main thread of
/// its own. The plug-in host is built as OnStartup builds it, from the add-in's settings beside it (pointing at the
/// backend stand-in) and those of its non-UI registrations that resolve without WPF, WinForms or Windows' user32/kernel32
/// (the add-in's extractors and converters through its own AddExtractors/AddConverters), with a main-thread
/// dispatcher of the test's own where OnStartup's takes WPF's; the saved user is signed in silently as PluginFacade
/// does.
/// </summary>
public sealed class RevitAddinHost : IDisposable
{
    public const string User = "ann@example.com";

    private readonly BackendStandInHost backend;
    private readonly MainThread mainThread = new();

    public RevitAddinHost()
    {
        Folder = Directory.CreateTempSubdirectory("zalsavex-revit-").FullName;
        backend = BackendStandInHost.StartAsync(Path.Combine(Folder, "releases"), (User, "Ann Lee")).GetAwaiter().GetResult();

        // Beside the add-in, where PluginApplication reads it.
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "revit-settings.json");
        File.WriteAllText(settingsPath, new JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = backend.PointCoreAt(new JsonObject { ["EnableTelemetry"] = false }),
        }.ToJsonString());

        // Signed in beforehand, as the plug-in manager saves what the backend's login page hands on.
        backend.SaveSignInAsync(User).GetAwaiter().GetResult();

        Session = OnMainThread(() =>
        {
            var session = RevitSession.Start();
            RevitContext.Initialize(session.UIControlledApplication);
            return session;
        });

        var version = typeof(PluginApplication).Assembly.GetAssemblyVersion();
        var builder = PluginHost.CreatePluginHostBuilder(new PluginHostSettings
        {
            App = "Revit",
            Version = version,
            HostApplicationVersion = $"Revit {Session.Application.VersionBuild}",
            SettingPath = settingsPath,
            AdditionalOptions = [typeof(RevitPluginOptions)],
            LoggingSettings = new LoggingSettings { LogFileName = "RevitPlugin", TelemetryPluginName = "Revit2024", TelemetryServiceVersion = version.ToString() },
        });
        builder.Services
            .AddSingleton(Session.UIControlledApplication)
            .AddSingleton<IMainThreadDispatcher>(mainThread)
            .AddSingleton<IHostWindow, HostWindow>()
            .AddSingleton<DocumentStateManager>()
            .AddSingleton(serviceProvider =>
                serviceProvider.GetRequiredService<DocumentStateManager>() as INoodleProjectViewModelSource)
            .AddSingleton<INoodleViewModelHost, RevitNoodleViewModelHost>()
            .AddSingleton<RevitShapeBuilder>()
            .AddSingleton<RevitImportBridge>()
            .AddSingleton<ISyncRequestsDispatcher, RevitSyncRequestsDispatcher>()
            .AddSingleton<ExternalEventsOrchestratorService>()
            .AddSingleton<RevitUIAutomation>()
            .AddSingleton<RevitDocumentMetadataReader>()
            .AddSingleton<DocumentStorageSerializer>()
            .AddSingleton<ZalsavexMetadataSchema>()
            .AddSingleton<TransactionMachine>()
            .AddSingleton<RevitTransactionsService>()
            .AddSingleton<ElementFilterProvider>()
            .AddSingleton<EditModeChecker>()
            .AddSingleton<RevitAddinContentLocator>()
            .AddSingleton<StreamConnectionRecoveryHandler>()
            .AddTransient<StreamTaskScheduler>()
            .AddTransient<StreamProgressReporter>()
            .AddExtractors()
            .AddConverters();
        PluginHost.Instance.BuildAndStart(builder);
        Get<IAuthFlow>().SafeLogin(launchBrowser: false).GetAwaiter().GetResult();
    }

    [ModuleInitializer]
    internal static void UsePrivateFolders() => BackendStandInHost.UsePrivateFolders("zalsavex-revit-tests-");

    public string Folder { get; }

    public RevitSession Session { get; }

    public T Get<T>() where T : class => PluginHost.Instance.GetService<T>();

    /// <summary>Runs work on Revit's main thread, as Revit runs commands and events.</summary>
    public T OnMainThread<T>(Func<T> work) => mainThread.Invoke(work);

    public void OnMainThread(Action work) => mainThread.Invoke(work);

    /// <summary>A new project in the signed-in user's organization, as the panel lists them.</summary>
    public Task<DomainProject> CreateProject(string name) => BackendStandInHost.CreateProjectAsync(Get<ITransport>(), name);

    /// <summary>
    /// The full publish task of a document to a new model asset of a project, as GeometryPublishingService builds it
    /// for a document that no document state tracks (that service takes ModalsHelper, which can't be made here): the
    /// document extracted through a 3-D view, then the task from GeometryStreamTaskFactory.
    /// </summary>
    internal StreamTaskCreationResult CreatePublishTask(Document document, View3D view, long projectId, string name)
    {
        var filter = Get<ElementFilterProvider>().ElementsFilter;
        var documentNode = Get<GeometryCollectingService>().ExtractDocumentNode(document, view, filter, CancellationToken.None);
        var options = new StreamTaskFullCreationOptions(documentNode, FlatSceneStateIndex.Empty, view, new UnitSettings(DomainUnit.Foot, DomainUnit.Meter),
            projectId, Get<StreamProgressReporter>(), new FingerprintValidationOptions(true, FingerprintHelper.GetFingerprint()), filter,
            ImmutableHashSet<ElementId>.Empty, StreamTaskCreationInfo.CreateForGeometry(null, Guid.Empty, name, Get<IOptionsMonitor<CorePluginOptions>>().CurrentValue.IsZalsavex2));
        return Get<GeometryStreamTaskFactory>().CreateForAll(options, CancellationToken.None);
    }

    /// <summary>Opens a copy of a test document of its own (Revit would hand back the open document of the same file).</summary>
    public Document Open(string name)
    {
        var copy = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(name)}-{Guid.NewGuid():N}.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", name), copy);
        return OnMainThread(() => Session.OpenAndActivate(copy).Document);
    }

    public void Dispose()
    {
        try
        {
            PluginHost.Instance.Stop();
        }
        finally
        {
            mainThread.Dispose();
            backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Revit's main thread for the add-in's IMainThreadDispatcher (OnStartup's takes WPF's dispatcher): work handed to
    /// it from other threads runs there in turn, and on it at once.
    /// </summary>
    private sealed class MainThread : IMainThreadDispatcher, IDisposable
    {
        private readonly BlockingCollection<Action> work = new();
        private readonly Thread thread;

        public MainThread()
        {
            thread = new Thread(() =>
            {
                foreach (var next in work.GetConsumingEnumerable())
                {
                    next();
                }
            }) { IsBackground = true, Name = "Revit main thread" };
            thread.Start();
        }

        public void Invoke(Action action) => Invoke(() =>
        {
            action();
            return true;
        });

        public T Invoke<T>(Func<T> function)
        {
            if (Thread.CurrentThread == thread)
            {
                return function();
            }

            var done = new TaskCompletionSource<T>();
            work.Add(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Dispose() => work.CompleteAdding();
    }
}

[CollectionDefinition(nameof(RevitAddinHost))]
public sealed class RevitAddinHostCollection : ICollectionFixture<RevitAddinHost>
{
}
