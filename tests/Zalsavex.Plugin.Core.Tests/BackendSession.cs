using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Backend.StandIn;
using Cognito.StandIn;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Options;

// Core's host is one per process: tests that start it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Core.Tests;

/// <summary>
/// The backend stand-in on free ports of 127.0.0.1 with two users of the sign-in stand-in, and Core started from its
/// own host with a settings file pointing every endpoint at it.
/// </summary>
internal sealed class BackendSession : IAsyncDisposable
{
    public const string Ann = "ann@example.com";
    public const string Bob = "bob@example.com";
    public const string Password = "secret";

    private readonly WebApplication backend;

    private BackendSession(WebApplication backend, string folder, string api, string grpc)
    {
        this.backend = backend;
        Folder = folder;
        Api = api;
        Grpc = grpc;
    }

    public string Folder { get; }

    public string Api { get; }

    public string Grpc { get; }

    public string SettingsPath => Path.Combine(Folder, "plugin-settings.json");

    public BackendState State => backend.Services.GetRequiredService<BackendState>();

    [ModuleInitializer]
    internal static void UsePrivateFolders()
    {
        // The saved credentials live under the temp folder and the sign-in users in the store the setting names:
        // this run's own, apart from the user's.
        var temp = Path.Combine(Path.GetTempPath(), "zalsavex-core-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable(CognitoUserStore.PathVariable, Path.Combine(temp, "cognito", "store.json"));
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318");
    }

    public static T Get<T>() where T : class => PluginHost.Instance.GetService<T>();

    /// <summary>Starts the stand-in and Core on the given backend; signs Ann in unless told not to.</summary>
    public static async Task<BackendSession> StartAsync(ZalsavexBackendVersion backendVersion, bool signIn = true)
    {
        var folder = Directory.CreateTempSubdirectory("zalsavex-backend-").FullName;
        int apiPort = FreePort(), grpcPort = FreePort();
        var app = BackendProgram.Build(
        [
            $"--Backend:Port={apiPort}",
            $"--Backend:GrpcPort={grpcPort}",
            $"--Backend:ReleasesFolder={Path.Combine(folder, "releases")}",
            $"--Backend:SeedUsers:0={Ann}:{Password}:Ann Lee",
            $"--Backend:SeedUsers:1={Bob}:{Password}:Bob Stone",
            "--Logging:LogLevel:Default=Warning",
        ]);
        await app.StartAsync();
        var session = new BackendSession(app, folder, $"http://127.0.0.1:{apiPort}", $"http://127.0.0.1:{grpcPort}");

        File.WriteAllText(session.SettingsPath, new JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = new JsonObject
            {
                ["ApiEndpoint"] = session.Api,
                ["HiveEndpoint"] = session.Api,
                ["GrpcEndpoint"] = session.Grpc,
                ["GrpcWriteEndpoint"] = session.Grpc,
                ["NotificationEndpoint"] = session.Api,
                ["InstallerReleasesRepositoryUrl"] = session.Api + "/releases",
                ["EnableTelemetry"] = false,
                ["Backend"] = backendVersion.ToString(),
            },
        }.ToJsonString());
        var settings = new PluginHostSettings
        {
            App = "Tests",
            Version = new Version(1, 2, 3),
            SettingPath = session.SettingsPath,
            LoggingSettings = new LoggingSettings { LogFileDirectory = folder, LogFileName = "core", TelemetryPluginName = "Tests" },
        };
        PluginHost.Instance.BuildAndStart(PluginHost.CreatePluginHostBuilder(settings));
        try
        {
            if (signIn)
            {
                // Saved as the plug-in manager saves what the login page hands on.
                var credentials = JsonSerializer.Deserialize<UserCredentials>(
                    await session.LoginPageCredentialsAsync(Ann), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                UserCredentialsHelper.SaveAndEncrypt(credentials!);
                Assert.True(await Get<IAuthFlow>().Login(launchBrowser: false));
            }
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }

        return session;
    }

    /// <summary>Signs in on the login page and returns its redirect to the plug-in manager.</summary>
    public async Task<Uri> LoginPageRedirectAsync(string user)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await client.PostAsync(Api + "/desktop-login?v=2",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = Password }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!;
    }

    /// <summary>The credentials JSON the login page hands on.</summary>
    public async Task<string> LoginPageCredentialsAsync(string user) =>
        HttpUtility.ParseQueryString((await LoginPageRedirectAsync(user)).Query)["authInfo"]!;

    /// <summary>Another client: an HTTP client of its own with the user's access token.</summary>
    public async Task<HttpClient> ClientAsync(string user)
    {
        var token = JsonNode.Parse(await LoginPageCredentialsAsync(user))!["accessToken"]!.GetValue<string>();
        var client = new HttpClient { BaseAddress = new Uri(Api) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Another client's gRPC persistence client, with the user's access token on every call.</summary>
    public async Task<Persistence.PersistenceClient> PersistenceAsync(string user)
    {
        var token = JsonNode.Parse(await LoginPageCredentialsAsync(user))!["accessToken"]!.GetValue<string>();
        var credentials = CallCredentials.FromInterceptor((_, metadata) =>
        {
            metadata.Add("Authorization", "Bearer " + token);
            return Task.CompletedTask;
        });
        var channel = GrpcChannel.ForAddress(Grpc, new GrpcChannelOptions
        {
            Credentials = ChannelCredentials.Create(ChannelCredentials.Insecure, credentials),
            UnsafeUseInsecureChannelCallCredentials = true,
        });
        return new Persistence.PersistenceClient(channel);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            PluginHost.Instance.Stop();
        }
        finally
        {
            await backend.StopAsync();
            await backend.DisposeAsync();
            if (File.Exists(UserCredentialsHelper.GetAuthFilePath()))
            {
                UserCredentialsHelper.DeleteCredentials();
            }
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
