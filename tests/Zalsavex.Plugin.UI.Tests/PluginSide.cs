using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.States;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.UI.Tests;

// The plug-in side of the UI (its implementations live only in the Revit and Rhino add-ins).
internal sealed class TestHostWindow : IHostWindow
{
    public IntPtr GetMainWindowHandle() => IntPtr.Zero;
}

internal sealed class TestMainThreadDispatcher : IMainThreadDispatcher
{
    public void Invoke(Action action) => action();

    public T Invoke<T>(Func<T> function) => function();
}

internal sealed class TestNoodleProjectViewModelSource : INoodleProjectViewModelSource
{
    public NoodleProjectViewModel ActiveProjectViewModel { get; set; } = null!;
}

internal sealed class TestNoodleViewModelHost : INoodleViewModelHost
{
    public Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

internal sealed class TestSyncRequestsDispatcher : ISyncRequestsDispatcher
{
    public List<ImportState> Started { get; } = [];

    public bool TryStartImport(ImportState importState)
    {
        Started.Add(importState);
        return true;
    }
}

/// <summary>
/// The plug-in host as the Rhino and Revit add-ins build it: PluginHost's builder from a settings
/// file, the plug-in side of the UI, AddUIServices, BuildAndStart. Every endpoint points at a
/// closed port of this machine.
/// </summary>
public sealed class UiHostFixture : IDisposable
{
    public UiHostFixture()
    {
        Folder = Directory.CreateTempSubdirectory("zalsavex-ui-").FullName;
        var versionFolder = Directory.CreateDirectory(Path.Combine(Folder, "apps", "1.2.3")).FullName;
        var settingsPath = Path.Combine(versionFolder, "tests-settings.json");
        File.WriteAllText(settingsPath, new JsonObject
        {
            ["Core"] = new JsonObject
            {
                ["ApiEndpoint"] = "http://127.0.0.1:9",
                ["HiveEndpoint"] = "http://127.0.0.1:9",
                ["GrpcEndpoint"] = "http://127.0.0.1:9",
                ["NotificationEndpoint"] = "http://127.0.0.1:9",
                ["InstallerReleasesRepositoryUrl"] = Folder,
                ["EnableTelemetry"] = false,
                ["Backend"] = "Zalsavex2",
            },
        }.ToJsonString());

        var builder = PluginHost.CreatePluginHostBuilder(new PluginHostSettings
        {
            App = "Tests",
            Version = new Version(1, 2, 3),
            SettingPath = settingsPath,
            LoggingSettings = new LoggingSettings { LogFileDirectory = Folder, LogFileName = "ui", TelemetryPluginName = "Tests" },
        });
        builder.Services
            .AddTransient<IStreamProgressReporter, StreamProgressReporter>()
            .AddSingleton<IMainThreadDispatcher, TestMainThreadDispatcher>()
            .AddSingleton<IHostWindow, TestHostWindow>()
            .AddSingleton<INoodleProjectViewModelSource, TestNoodleProjectViewModelSource>()
            .AddSingleton<INoodleViewModelHost, TestNoodleViewModelHost>()
            .AddSingleton<ISyncRequestsDispatcher, TestSyncRequestsDispatcher>()
            .AddUIServices();
        PluginHost.Instance.BuildAndStart(builder);
        Services = PluginHost.Instance.Services;
    }

    public string Folder { get; }

    public IServiceProvider Services { get; }

    /// <summary>
    /// The panel's view-models as the add-ins wire them. The message boxes need WPF, which this
    /// machine lacks, so the ModalsHelper gets no factory (no test opens a dialog).
    /// </summary>
    public (NoodleViewModel Noodle, NoodleProjectViewModel Project) CreateViewModels()
    {
        var modals = new ModalsHelper(null!, Services.GetRequiredService<IMainThreadDispatcher>());
        var noodle = ActivatorUtilities.CreateInstance<NoodleViewModel>(Services, modals);
        var project = ActivatorUtilities.CreateInstance<NoodleProjectViewModel>(Services, noodle, (ILogger)NullLogger.Instance);
        return (noodle, project);
    }

    public void Dispose()
    {
        PluginHost.Instance.Stop();
    }
}

[CollectionDefinition(nameof(UiHostCollection))]
public sealed class UiHostCollection : ICollectionFixture<UiHostFixture>
{
}
