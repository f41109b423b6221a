/*
 * Builds Core's host from a settings file written to a temp folder, then starts it. The test
 * checks the options read from the "Core" section and that the main services resolve. It then
 * stops the host and checks that the host no longer serves and that it wrote its log file. The
 * endpoints are never called, so port 9 is enough.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Xunit;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Tests;

public class HostTests
{
    [Fact]
    public void HostBuildsFromItsSettingsFileStartsAndStops()
    {
        var folder = Directory.CreateTempSubdirectory("zalsavex-core-host-").FullName;
        var settingsPath = Path.Combine(folder, "plugin-settings.json");
        // The "Backend" value of Zalsavex2 is what makes IsZalsavex2 true below.
        File.WriteAllText(settingsPath, new JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = new JsonObject
            {
                ["ApiEndpoint"] = "http://127.0.0.1:9",
                ["HiveEndpoint"] = "http://127.0.0.1:9",
                ["GrpcEndpoint"] = "http://127.0.0.1:9",
                ["NotificationEndpoint"] = "http://127.0.0.1:9",
                ["InstallerReleasesRepositoryUrl"] = folder,
                ["EnableTelemetry"] = false,
                ["Backend"] = "Zalsavex2",
            },
        }.ToJsonString());

        var settings = new PluginHostSettings
        {
            App = "Tests",
            Version = new Version(1, 2, 3),
            SettingPath = settingsPath,
            LoggingSettings = new LoggingSettings { LogFileDirectory = folder, LogFileName = "host", TelemetryPluginName = "Tests" },
        };

        var builder = PluginHost.CreatePluginHostBuilder(settings);
        // PluginHost.Instance is one per process. Stop runs in finally so that a failed assertion
        // cannot leave it running for later tests.
        PluginHost.Instance.BuildAndStart(builder);
        try
        {
            // CurrentValue holds the values bound from the file's "Core" section.
            var options = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>().CurrentValue;
            Assert.Equal("http://127.0.0.1:9", options.ApiEndpoint);
            Assert.True(options.IsZalsavex2);
            Assert.False(options.EnableTelemetry);

            Assert.NotNull(PluginHost.Instance.GetService<ITransport>());
            Assert.NotNull(PluginHost.Instance.GetService<IProjectsService>());
            Assert.NotNull(PluginHost.Instance.GetService<IUserSettingsSyncManager>());
            Assert.NotNull(PluginHost.Instance.GetService<SyncCoordinator>());
            // The host registers the very settings instance it was built from.
            Assert.Same(settings, PluginHost.Instance.GetService<PluginHostSettings>());
        }
        finally
        {
            PluginHost.Instance.Stop();
        }

        // Once stopped, the host throws on any request for its services.
        Assert.Throws<InvalidOperationException>(() => PluginHost.Instance.Services);
        // The log file name starts with LogFileName, in LogFileDirectory.
        Assert.NotEmpty(Directory.GetFiles(folder, "host*.log"));
    }
}
