using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Backend.StandIn;
using Cognito.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Hosting.Test;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.Views;

// The stand-in application is one process-wide state (active document, UI thread, commands).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Rhino.Tests;

/// <summary>
/// The backend stand-in on free ports of 127.0.0.1 with a user of the sign-in stand-in, the
/// plug-in's settings file (rhino-settings.json beside it) pointed at it, and the plug-in loaded
/// as Rhino loads it: its commands registered, then PluginApplication's own host building
/// (BuildAndStartPluginHost: the services, PluginFacade.Initialize with its event handlers, the
/// panel and the sign-in) in a plug-in host installed through PluginHostTestHelper. The panel's
/// message boxes and web views are WPF/WinForms controls that this machine can't create: the host
/// gives the message-box helper no factory and keeps the factory empty (no test opens a dialog), and
/// has no views. The user is signed in as the plug-in manager hands on what the login page returns.
/// </summary>
public sealed class RhinoPluginServices : IDisposable
{
    public const string User = "ann@example.com";
    private const string Password = "secret";

    private readonly WebApplication backend;

    [ModuleInitializer]
    internal static void UsePrivateFolders()
    {
        // The saved credentials live under the temp folder and the sign-in users in the store the
        // setting names: this run's own.
        var temp = Path.Combine(Path.GetTempPath(), "zalsavex-rhino-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable(CognitoUserStore.PathVariable, Path.Combine(temp, "cognito", "store.json"));
    }

    public RhinoPluginServices()
    {
        int apiPort = FreePort(), grpcPort = FreePort();
        Api = $"http://127.0.0.1:{apiPort}";
        backend = BackendProgram.Build([$"--Backend:Port={apiPort}", $"--Backend:GrpcPort={grpcPort}", $"--Backend:SeedUsers:0={User}:{Password}:Ann Lee", "--Logging:LogLevel:Default=Warning"]);
        backend.StartAsync().GetAwaiter().GetResult();
        var settings = Path.Combine(Path.GetDirectoryName(typeof(PluginApplication).Assembly.Location)!, "rhino-settings.json");
        var core = JsonNode.Parse(File.ReadAllText(settings))!["Core"]!;
        core["ApiEndpoint"] = Api;
        core["HiveEndpoint"] = Api;
        core["NotificationEndpoint"] = Api;
        core["InstallerReleasesRepositoryUrl"] = Api + "/releases";
        core["GrpcEndpoint"] = $"http://127.0.0.1:{grpcPort}";
        core["GrpcWriteEndpoint"] = $"http://127.0.0.1:{grpcPort}";
        File.WriteAllText(settings, new JsonObject { ["Version"] = "0.1", ["Core"] = core.DeepClone() }.ToJsonString());

        RhinoSession.Start(new Version(8, 0), null);
        PluginHostTestHelper.SetTestInstance(Host);
        PlugIn = new PluginApplication();
        // Rhino's load (CreateCommands, OnLoad) checks that the process is Rhino, which a test
        // process is not: the same steps run here past that check.
        var register = typeof(global::Rhino.PlugIns.PlugIn).GetMethod("RegisterCommand", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var command in (global::Rhino.Commands.Command[])typeof(PluginApplication).GetMethod("CreatePluginCommands", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(PlugIn, null)!)
        {
            register.Invoke(PlugIn, [command]);
        }

        var load = typeof(PluginApplication).GetMethod("BuildAndStartPluginHost", BindingFlags.NonPublic | BindingFlags.Instance)!;
        load.Invoke(PlugIn, [PlugIn]);

        SignIn().GetAwaiter().GetResult();
    }

    public string Api { get; }

    public TestPluginHost Host { get; } = new();

    public PluginApplication PlugIn { get; }

    public T Get<T>() where T : class => Host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Host.Stop();
        PluginHostTestHelper.ClearTestInstance();
        backend.StopAsync().GetAwaiter().GetResult();
    }

    private async Task SignIn()
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await client.PostAsync(Api + "/desktop-login?v=2",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = User, ["password"] = Password }));
        var authInfo = HttpUtility.ParseQueryString(response.Headers.Location!.Query)["authInfo"]!;
        UserCredentialsHelper.SaveAndEncrypt(JsonSerializer.Deserialize<UserCredentials>(authInfo, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        await Get<IAuthFlow>().Login(launchBrowser: false);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition(Name)]
public sealed class RhinoPluginCollection : ICollectionFixture<RhinoPluginServices>
{
    public const string Name = "Rhino plug-in";
}

public sealed class TestPluginHost : IPluginHost
{
    private IHost? host;

    public IHost Host => host ?? throw new InvalidOperationException("The plug-in host is not built.");

    public IServiceProvider Services => Host.Services;

    public void BuildAndStart(HostApplicationBuilder hostBuilder)
    {
        hostBuilder.Services
            .AddSingleton(sp => new ModalsHelper(null!, sp.GetRequiredService<IMainThreadDispatcher>()))
            .AddSingleton(_ => (MessageBoxFactory)RuntimeHelpers.GetUninitializedObject(typeof(MessageBoxFactory)));
        host = hostBuilder.Build();
        host.Start();
    }

    public Task StopAsync() => host?.StopAsync() ?? Task.CompletedTask;

    public void Stop()
    {
        host?.StopAsync().GetAwaiter().GetResult();
        host?.Dispose();
        host = null;
    }

    /// <summary>The views are WinForms/WebView2 controls: none here.</summary>
    public T GetService<T>() where T : class =>
        typeof(T) == typeof(NoodleView) || typeof(T) == typeof(CommentEditorView) ? null! : Services.GetRequiredService<T>();

    public T? GetServiceOrDefault<T>() where T : class => Services.GetService<T>();

    public IHostedService GetHostedService<T>() where T : IHostedService => Services.GetServices<IHostedService>().OfType<T>().First();

    public ILogger<T> GetLogger<T>() => Services.GetRequiredService<ILogger<T>>();
}
