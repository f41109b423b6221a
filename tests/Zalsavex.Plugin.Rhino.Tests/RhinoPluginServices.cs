using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Backend.StandIn;
using Cognito.StandIn;
using Microsoft.AspNetCore.Builder;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Commands;

// The stand-in application is one process-wide state (active document, UI thread, commands).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Rhino.Tests;

/// <summary>
/// The plug-in as Rhino runs it: the backend stand-in on free ports of 127.0.0.1 with a user signed in beforehand
/// as the plug-in manager saves the login page's answer, the plug-in's settings (rhino-settings.json beside it)
/// pointed there, and a Rhino stand-in session with Rhino's Eto platform that loads the plug-in as the host program
/// does (its commands, then OnLoad: PluginApplication's host building and PluginFacade.Initialize, whose silent
/// sign-in signs the saved user in). The services are the plug-in's own, from the plug-in host's container. The
/// Windows desktop assemblies are their run-time stand-ins (stubs/WindowsDesktop, WinForms and System.Drawing from
/// stubs/Grasshopper), as in the host program. The settings select backend 1, the backend that has comments.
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
        var api = $"http://127.0.0.1:{apiPort}";
        backend = BackendProgram.Build([$"--Backend:Port={apiPort}", $"--Backend:GrpcPort={grpcPort}", $"--Backend:SeedUsers:0={User}:{Password}:Ann Lee", "--Logging:LogLevel:Default=Warning"]);
        backend.StartAsync().GetAwaiter().GetResult();
        var settings = Path.Combine(Path.GetDirectoryName(typeof(PluginApplication).Assembly.Location)!, "rhino-settings.json");
        var core = JsonNode.Parse(File.ReadAllText(settings))!["Core"]!;
        core["ApiEndpoint"] = api;
        core["HiveEndpoint"] = api;
        core["NotificationEndpoint"] = api;
        core["InstallerReleasesRepositoryUrl"] = api + "/releases";
        core["GrpcEndpoint"] = $"http://127.0.0.1:{grpcPort}";
        core["GrpcWriteEndpoint"] = $"http://127.0.0.1:{grpcPort}";
        core["Backend"] = "Zalsavex1";
        File.WriteAllText(settings, new JsonObject { ["Version"] = "0.1", ["Core"] = core.DeepClone() }.ToJsonString());
        SignIn(api).GetAwaiter().GetResult();

        RhinoSession.Start(new Version(8, 0), null);
        Eto.Platform.Initialize(new Eto.Wpf.Platform());
        (LoadResult, _) = RhinoSession.Load(new PluginInTestProcess());
        PumpUntil(() => Get<IUserCredentialsProvider>().IsUserLoggedIn);
    }

    public LoadReturnCode LoadResult { get; }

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
    public DomainProject CreateProject(string name) => Wait(async () =>
    {
        var transport = Get<ITransport>();
        var user = (await transport.GetUser(CancellationToken.None))!;
        var organization = (await transport.GetOrganizations(user.UserId, CancellationToken.None)).First();
        return await transport.CreateProject(name, organization.OrganizationId, null, CancellationToken.None);
    });

    /// <summary>
    /// The panel's steps for the active document (the panel is a web page, so its clicks are the view-model commands
    /// they reach): the project chosen, a new model, streaming switched on; returns once the model is published.
    /// </summary>
    internal RhinoStreamingState ConnectAndStream(DomainProject project)
    {
        var state = PluginFacade.StreamingState;
        var panel = state.ProjectViewModel;
        panel.ChangeProjectCommand.Execute(new ChangeProjectCommandParameter(project));
        panel.PublishNewGeometryAssetCommand.Execute(true);
        panel.ChangeStreamingCommand.Execute(true);
        Assert.True(PumpUntil(() => state.GeometryAsset.IsPublished));
        return state;
    }

    public void Dispose()
    {
        RhinoSession.Quit();
        backend.StopAsync().GetAwaiter().GetResult();
    }

    private static async Task SignIn(string api)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await client.PostAsync(api + "/desktop-login?v=2",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = User, ["password"] = Password }));
        var authInfo = HttpUtility.ParseQueryString(response.Headers.Location!.Query)["authInfo"]!;
        UserCredentialsHelper.SaveAndEncrypt(JsonSerializer.Deserialize<UserCredentials>(authInfo, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// The plug-in's class as Rhino loads it, in this test process: PluginApplicationBase's entry points first check that
/// the process is Rhino, which a test process is not (LoadTests runs that check both ways); here they run the steps
/// that follow that check: the plug-in's commands, its load, its document data and its shutdown.
/// </summary>
internal sealed class PluginInTestProcess : PluginApplication
{
    protected override void CreateCommands()
    {
        foreach (var command in CreatePluginCommands()) RegisterCommand(command);
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage) => LoadPlugin(this);

    protected override void OnShutdown() => ShutdownPlugin();

    protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WritePluginDocument(doc, archive);

    protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadPluginDocument(doc, archive, options);
}

[CollectionDefinition(Name)]
public sealed class RhinoPluginCollection : ICollectionFixture<RhinoPluginServices>
{
    public const string Name = "Rhino plug-in";
}
