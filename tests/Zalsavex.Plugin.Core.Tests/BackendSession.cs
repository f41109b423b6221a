using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Backend.StandIn;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Tests;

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
    public const string Password = BackendStandInHost.Password;

    private readonly BackendStandInHost backend;

    private BackendSession(BackendStandInHost backend, string folder)
    {
        this.backend = backend;
        Folder = folder;
    }

    public string Folder { get; }

    public string Api => backend.Api;

    public string Grpc => backend.Grpc;

    public string SettingsPath => Path.Combine(Folder, "plugin-settings.json");

    public BackendState State => backend.App.Services.GetRequiredService<BackendState>();

    [ModuleInitializer]
    internal static void UsePrivateFolders() => BackendStandInHost.UsePrivateFolders("zalsavex-core-tests-");

    public static T Get<T>() where T : class => PluginHost.Instance.GetService<T>();

    /// <summary>Starts the stand-in and Core on the given backend; signs Ann in unless told not to.</summary>
    public static async Task<BackendSession> StartAsync(ZalsavexBackendVersion backendVersion, bool signIn = true)
    {
        var folder = Directory.CreateTempSubdirectory("zalsavex-backend-").FullName;
        var backend = await BackendStandInHost.StartAsync(Path.Combine(folder, "releases"), (Ann, "Ann Lee"), (Bob, "Bob Stone"));
        var session = new BackendSession(backend, folder);

        File.WriteAllText(session.SettingsPath, new JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = backend.PointCoreAt(new JsonObject
            {
                ["EnableTelemetry"] = false,
                ["Backend"] = backendVersion.ToString(),
            }),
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
                await backend.SaveSignInAsync(Ann);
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
    public Task<Uri> LoginPageRedirectAsync(string user) => backend.LoginPageRedirectAsync(user);

    /// <summary>The credentials JSON the login page hands on.</summary>
    public Task<string> LoginPageCredentialsAsync(string user) => backend.LoginPageCredentialsAsync(user);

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
            await backend.DisposeAsync();
            if (File.Exists(UserCredentialsHelper.GetAuthFilePath()))
            {
                UserCredentialsHelper.DeleteCredentials();
            }
        }
    }
}
