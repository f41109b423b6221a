using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Rhino;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Extracting.Extractors;
using Zalsavex.Plugin.Rhino.Import;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.Rhino.UI.Abstractions;
using Zalsavex.Plugin.Rhino.Utilities;
using Zalsavex.Plugin.Tests;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.ViewModels;

// The stand-in application is one process-wide state (active document, UI thread, commands).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Rhino.Tests;

/// <summary>
/// The plug-in's services as far as they run without WPF: the backend stand-in on free ports of 127.0.0.1 with a user
/// signed in beforehand as the plug-in manager saves the login page's answer, the plug-in's settings
/// (rhino-settings.json beside it) pointed there with backend 1 (the one with comments), a Rhino stand-in session, and
/// a plug-in host built as PluginApplication's OnLoad builds it, with its registrations less those whose services need
/// WPF (the UI's, through AddUIServices: ModalsHelper, NoodleViewModel, the views; and what takes them: the streaming
/// state, the comment scheduler and manager, the event managers, the publishing service, the document metadata
/// repository, PluginFacade). OnLoad itself stops at PluginFacade (LoadTests). Signed in by Core's silent sign-in.
/// </summary>
public sealed class RhinoPluginServices : IDisposable
{
    public const string User = "ann@example.com";

    private readonly BackendStandInHost backend;

    [ModuleInitializer]
    internal static void UsePrivateFolders() => BackendStandInHost.UsePrivateFolders("zalsavex-rhino-tests-");

    public RhinoPluginServices()
    {
        backend = BackendStandInHost.StartAsync(null, (User, "Ann Lee")).GetAwaiter().GetResult();
        var settings = Path.Combine(Path.GetDirectoryName(typeof(PluginApplication).Assembly.Location)!, "rhino-settings.json");
        var core = backend.PointCoreAt(JsonNode.Parse(File.ReadAllText(settings))!["Core"]!);
        core["Backend"] = "Zalsavex1";
        File.WriteAllText(settings, new JsonObject { ["Version"] = "0.1", ["Core"] = core.DeepClone() }.ToJsonString());
        backend.SaveSignInAsync(User).GetAwaiter().GetResult();

        RhinoSession.Start(new Version(8, 0), null);
        BuildPluginHost(settings);
        Get<IAuthFlow>().SafeLogin(false);
        PumpUntil(() => Get<IUserCredentialsProvider>().IsUserLoggedIn);
    }

    public T Get<T>() where T : class => PluginHost.Instance.GetService<T>();

    /// <summary>A new document on the calling thread, which becomes Rhino's UI thread.</summary>
    public static RhinoDoc NewDocument() => RhinoSession.Start(new Version(8, 0), null);

    /// <summary>Rhino runs its UI queue and idles until the condition holds, for up to a minute.</summary>
    public static bool PumpUntil(Func<bool> condition)
    {
        for (var until = DateTime.UtcNow.AddMinutes(1); !condition(); RhinoSession.Pump(TimeSpan.FromMilliseconds(50)))
        {
            if (DateTime.UtcNow > until) return false;
        }
        return true;
    }

    public static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>A new project in the signed-in user's organization, as the panel lists them.</summary>
    public DomainProject CreateProject(string name) => Wait(() => BackendStandInHost.CreateProjectAsync(Get<ITransport>(), name));

    /// <summary>
    /// Publishes the document's changes since the snapshot to the model (made on the first publish) as the publishing
    /// service does below its WPF step: the plug-in's extraction and conversion of the document, Core's stream task
    /// through the plug-in's scheduler. Returns the new snapshot and the number of objects sent.
    /// </summary>
    internal (Snapshot Snapshot, int Objects) Publish(RhinoDoc doc, DomainProject project, Guid modelId, Guid documentId, Snapshot snapshot)
    {
        var options = Get<IOptionsMonitor<CorePluginOptions>>().CurrentValue;
        var newModel = snapshot.Objects.Count == 0;
        var (next, pending) = Get<RhinoDocConverter>().ToConversions(doc, snapshot, modelId, documentId, newModel, false, "Office",
            doc.CreateDocumentConversionOptions(options, modelId, "Office"), CancellationToken.None);
        PublishResult? result = null;
        var task = new DefaultStreamTask(project, modelId, ConversionType.General, pending.ToList(), Get<DesignAppConverter>(),
            Get<IStreamProgressReporter>(), Get<ITransport>(), Get<IS3Transport>(), options, documentId,
            new FingerprintValidationOptions(FingerprintHelper.GetFingerprint()), null, r => result = r,
            Get<ILogger<DefaultStreamTask>>(), CancellationToken.None);
        Get<StreamTaskScheduler>().ScheduleTask(task);
        Assert.True(PumpUntil(() => result is not null));
        Assert.True(result!.IsSuccess, result.Exception?.ToString());
        return (next, pending.Count(p => p.IsDesignAppObject));
    }

    public void Dispose()
    {
        PluginHost.Instance.Stop();
        RhinoSession.Quit();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>PluginApplication's host building (BuildAndStartPluginHost) up to the facade, without WPF.</summary>
    private static void BuildPluginHost(string settingPath)
    {
        var pluginVersion = typeof(PluginApplication).Assembly.GetName().Version!;
        var builder = PluginHost.CreatePluginHostBuilder(new PluginHostSettings
        {
            App = nameof(Rhino),
            Version = pluginVersion,
            HostApplicationVersion = $"{nameof(Rhino)} {RhinoApp.Version}",
            SettingPath = settingPath,
            LoggingSettings = new LoggingSettings
            {
                LogFileDirectory = Path.Combine(Path.GetTempPath(), "Zalsavex", "Rhino8"),
                LogFileName = "RhinoPlugin",
                TelemetryPluginName = "Rhino8",
                TelemetryServiceVersion = pluginVersion.ToString()
            }
        });
        builder.Services
            .AddTransient<IStreamProgressReporter, StreamProgressReporter>()
            .AddSingleton<MainThreadDispatcher>()
            .AddSingleton<IMainThreadDispatcher>(sp => sp.GetRequiredService<MainThreadDispatcher>())
            .AddSingleton<IHostWindow, HostWindow>()
            .AddSingleton<RhinoAppearanceTracker>()
            .AddSingleton<StreamConnectionRecoveryHandler>()
            .AddSingleton<INoodleProjectViewModelSource, NoodleProjectViewModelSource>()
            .AddSingleton<INoodleViewModelHost, RhinoNoodleViewModelHost>()
            .AddSingleton<RhinoImportBridge>()
            .AddSingleton<ISyncRequestsDispatcher, RhinoSyncRequestsDispatcher>()
            .AddSingleton<RhinoCommentsRepository>()
            .AddSingleton<CommentDragDisplayConduit>()
            .AddSingleton<BlockExtractor>()
            .AddSingleton<PictureExtractor>()
            .AddSingleton<BlockInstanceExtractor>()
            .AddSingleton<PictureInstanceExtractor>()
            .AddSingleton<RhinoObjectExtractor>()
            .AddSingleton<ExtractorsRegistry>()
            .AddSingleton<RhinoDocExtractor>()
            .AddSingleton<RhinoDocConverter>()
            .AddSingleton<StreamTaskScheduler>()
            .AddConverters()
            .AddSingleton<DesignAppConverter>(sp => new DesignAppConverter(
                sp.GetServices<IObjectConverter>(),
                sp.GetRequiredService<ILogger<DesignAppConverter>>()));
        PluginHost.Instance.BuildAndStart(builder);
    }
}

[CollectionDefinition(Name)]
public sealed class RhinoPluginCollection : ICollectionFixture<RhinoPluginServices>
{
    public const string Name = "Rhino plug-in";
}
