using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Backend.StandIn;
using Cognito.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Tests;

/// <summary>
/// The backend stand-in on free ports of 127.0.0.1 with users of the sign-in stand-in, its login page, and a user
/// signed in as the plug-in manager saves the login page's answer: shared by the tests of Core and of the plug-ins
/// (a linked file in each test project).
/// </summary>
internal sealed class BackendStandInHost : IAsyncDisposable
{
    public const string Password = "secret";

    private BackendStandInHost(WebApplication app, string api, string grpc)
    {
        App = app;
        Api = api;
        Grpc = grpc;
    }

    public WebApplication App { get; }

    public string Api { get; }

    public string Grpc { get; }

    /// <summary>
    /// This run's own temp folder (where the saved credentials live) and sign-in store, apart from the user's, and
    /// telemetry kept on this machine; for a test assembly's module initializer.
    /// </summary>
    public static void UsePrivateFolders(string prefix)
    {
        var temp = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable(CognitoUserStore.PathVariable, Path.Combine(temp, "cognito", "store.json"));
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318");
    }

    /// <summary>Starts the stand-in with the users, each (e-mail, display name), all with <see cref="Password"/>.</summary>
    public static async Task<BackendStandInHost> StartAsync(string? releasesFolder, params (string Email, string Name)[] users)
    {
        int apiPort = FreePort(), grpcPort = FreePort();
        var app = BackendProgram.Build(
        [
            $"--Backend:Port={apiPort}",
            $"--Backend:GrpcPort={grpcPort}",
            .. releasesFolder == null ? Array.Empty<string>() : [$"--Backend:ReleasesFolder={releasesFolder}"],
            .. users.Select((user, i) => $"--Backend:SeedUsers:{i}={user.Email}:{Password}:{user.Name}"),
            "--Logging:LogLevel:Default=Warning",
        ]);
        await app.StartAsync();
        return new BackendStandInHost(app, $"http://127.0.0.1:{apiPort}", $"http://127.0.0.1:{grpcPort}");
    }

    /// <summary>Points a settings file's "Core" section at this stand-in: every endpoint the plug-ins call.</summary>
    public JsonNode PointCoreAt(JsonNode core)
    {
        core["ApiEndpoint"] = Api;
        core["HiveEndpoint"] = Api;
        core["GrpcEndpoint"] = Grpc;
        core["GrpcWriteEndpoint"] = Grpc;
        core["NotificationEndpoint"] = Api;
        core["InstallerReleasesRepositoryUrl"] = Api + "/releases";
        return core;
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

    /// <summary>The user signed in beforehand: the login page's answer saved as the plug-in manager saves it.</summary>
    public async Task SaveSignInAsync(string user)
    {
        var credentials = JsonSerializer.Deserialize<UserCredentials>(
            await LoginPageCredentialsAsync(user), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        UserCredentialsHelper.SaveAndEncrypt(credentials!);
    }

    /// <summary>A new project in the signed-in user's organization, as the panel lists them.</summary>
    public static async Task<DomainProject> CreateProjectAsync(ITransport transport, string name)
    {
        var user = (await transport.GetUser(CancellationToken.None))!;
        var organization = (await transport.GetOrganizations(user.UserId, CancellationToken.None)).First();
        return await transport.CreateProject(name, organization.OrganizationId, null, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
