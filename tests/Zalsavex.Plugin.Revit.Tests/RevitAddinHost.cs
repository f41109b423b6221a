using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using Backend.StandIn;
using Cognito.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.Revit.Tests;

/// <summary>
/// The add-in as Revit runs it: the backend stand-in on free ports of 127.0.0.1 with a user signed in as the plug-in
/// manager saves the login page's answer, the add-in's settings beside it pointing there, and a Revit stand-in session
/// on a main thread of its own (its WPF dispatcher pumping, as Revit's UI thread does) that loads the add-in from its
/// manifest and runs PluginApplication.OnStartup, as RevitHost does. The services are OnStartup's, from the plug-in
/// host's container. The Windows desktop assemblies are their run-time stand-ins (stubs/WindowsDesktop, WinForms from
/// stubs/Grasshopper, user32/kernel32 from stubs/Win32).
/// </summary>
public sealed class RevitAddinHost : IDisposable
{
    public const string User = "ann@example.com";
    public const string Password = "secret";

    private readonly WebApplication backend;
    private readonly Dispatcher mainThread;
    private readonly IExternalApplication application;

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

        // Beside the add-in, where PluginApplication reads it.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "revit-settings.json"), new JsonObject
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

        // Signed in beforehand, as the plug-in manager saves what the backend's login page hands on.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = client.PostAsync(api + "/desktop-login?v=2",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = User, ["password"] = Password })).GetAwaiter().GetResult().Headers.Location!;
        var credentials = JsonSerializer.Deserialize<UserCredentials>(HttpUtility.ParseQueryString(redirect.Query)["authInfo"]!,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        UserCredentialsHelper.SaveAndEncrypt(credentials!);

        var started = new TaskCompletionSource<Dispatcher>();
        new Thread(() =>
        {
            started.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        }) { IsBackground = true, Name = "Revit main thread" }.Start();
        mainThread = started.Task.GetAwaiter().GetResult();

        (Session, application, StartupResult) = OnMainThread(() =>
        {
            var session = RevitSession.Start();
            var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ZalsavexRevit.addin")).Root!.Element("AddIn")!;
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly")!.Value));
            var loaded = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName")!.Value, true)!)!;
            var result = loaded.OnStartup(session.UIControlledApplication);
            session.Initialize();
            return (session, loaded, result);
        });

        // OnStartup's silent sign-in runs on in the background.
        var signedIn = Stopwatch.StartNew();
        while (!Get<IUserCredentialsProvider>().IsUserLoggedIn && signedIn.Elapsed < TimeSpan.FromSeconds(30))
        {
            Thread.Sleep(50);
        }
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

    public Result StartupResult { get; }

    /// <summary>Runs work on Revit's main thread, as Revit runs commands and events.</summary>
    public T OnMainThread<T>(Func<T> work) => mainThread.Invoke(work);

    public void OnMainThread(Action work) => mainThread.Invoke(work);

    /// <summary>A new project in the signed-in user's organization, as the panel lists them.</summary>
    public async Task<DomainProject> CreateProject(string name)
    {
        var transport = Get<ITransport>();
        var user = (await transport.GetUser(CancellationToken.None))!;
        var organization = (await transport.GetOrganizations(user.UserId, CancellationToken.None)).First();
        return await transport.CreateProject(name, organization.OrganizationId, null, CancellationToken.None);
    }

    /// <summary>
    /// The panel's steps for a document: its project chosen, a new model asset and streaming switched on; returns the
    /// document's state once the model is published and the stream session runs.
    /// </summary>
    internal async Task<DocumentState> ConnectAndStream(Autodesk.Revit.DB.Document document, DomainProject project)
    {
        var state = OnMainThread(() => Get<DocumentStateManager>()[document]);
        var panel = state.NoodleProjectViewModel;
        panel.ChangeProjectCommand.Execute(new ChangeProjectCommandParameter(project));
        panel.PublishNewGeometryAssetCommand.Execute(true);
        panel.ChangeStreamingCommand.Execute(true);
        Assert.True(await IdleUntil(() => state.GeometryAsset.IsPublished && state.ModelData.StreamSession != null));
        return state;
    }

    /// <summary>Revit idles (running raised external events) until the condition holds; false after a minute.</summary>
    public async Task<bool> IdleUntil(Func<bool> done)
    {
        var waited = Stopwatch.StartNew();
        while (!done())
        {
            if (waited.Elapsed > TimeSpan.FromMinutes(1))
            {
                return false;
            }

            OnMainThread(() => Session.Idle());
            await Task.Delay(20);
        }

        return true;
    }

    /// <summary>Opens a copy of a test document of its own (Revit would hand back the open document of the same file).</summary>
    public Autodesk.Revit.DB.Document Open(string name)
    {
        var copy = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(name)}-{Guid.NewGuid():N}.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", name), copy);
        return OnMainThread(() => Session.OpenAndActivate(copy).Document);
    }

    public void Dispose()
    {
        try
        {
            OnMainThread(() => application.OnShutdown(Session.UIControlledApplication));
        }
        finally
        {
            mainThread.InvokeShutdown();
            backend.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)backend).Dispose();
        }
    }
}

[CollectionDefinition(nameof(RevitAddinHost))]
public sealed class RevitAddinHostCollection : ICollectionFixture<RevitAddinHost>
{
}
