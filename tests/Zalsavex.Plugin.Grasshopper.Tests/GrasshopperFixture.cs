/*
 * The constructor builds the shared environment in a fixed order. It points the sign-in store and
 * temp folder into a fresh root, picks two free ports, and copies the plug-in folder with its
 * settings rewritten to those ports. It then starts the backend with two seeded users, signs both
 * in over HTTP, and runs the manager with Ann's sign-in redirect, requiring exit code 0. Last, it
 * reads the organization and loads the plug-in into the host session. Tests inspect the backend
 * through Get with Ann's token, and Dispose kills the backend tree and removes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Grasshopper.StandIn.Host;
using Xunit;

namespace Zalsavex.Plugin.Grasshopper.Tests;

/// <summary>
/// One run of the product as a user has it: the backend stand-in on free ports, a user signed in through the desktop
/// login and the plug-in manager, and the Grasshopper host with the plug-in loaded (once per process: the core's
/// PluginHost is a singleton). The plug-in runs from a copy of its folder whose settings point at this backend.
/// </summary>
public sealed class GrasshopperFixture : IDisposable
{
    /// <summary>
    /// Backend process, killed with its whole process tree in Dispose.
    /// </summary>
    private readonly Process backend;
    /// <summary>
    /// Unique temp root for the sign-in store, temp folder and plug-in copy; deleted in Dispose.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "gh-tests-" + Guid.NewGuid().ToString("N"));

    public GrasshopperFixture()
    {
        // Set before anything starts, so the loaded plug-in sees them and the child processes
        // inherit them.
        Environment.SetEnvironmentVariable("ZALSAVEX_COGNITO_STORE", Path.Combine(root, "store.json"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName + "/");
        var (port, grpcPort) = (FreePort(), FreePort());
        Api = new Uri($"http://127.0.0.1:{port}");

        var plugin = Directory.CreateDirectory(Path.Combine(root, "plugin")).FullName;
        // Copies every file with its relative path, so the settings can be edited without touching
        // the build output.
        foreach (var file in Directory.GetFiles(Metadata("PluginFolder"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(plugin, Path.GetRelativePath(Metadata("PluginFolder"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Replaces the settings' default addresses on ports 5080 and 5081 with the chosen HTTP and
        // gRPC ports.
        var settings = File.ReadAllText(Path.Combine(plugin, "grasshopper-settings.json"))
            .Replace("127.0.0.1:5080", $"127.0.0.1:{port}").Replace("127.0.0.1:5081", $"127.0.0.1:{grpcPort}");
        File.WriteAllText(Path.Combine(plugin, "grasshopper-settings.json"), settings);

        backend = Start(Metadata("Backend"), $"--Backend:Port={port}", $"--Backend:GrpcPort={grpcPort}",
            "--Backend:SeedUsers:0=ann@example.com:secret:Ann", "--Backend:SeedUsers:1=bob@example.com:secret:Bob");
        // Redirects are not followed so the sign-in's Location header can be read.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Api };
        var signIn = WaitForSignIn(http, "ann@example.com");
        // After authInfo= the redirect target carries URL-encoded JSON; its accessToken becomes
        // Ann's token for Get.
        AccessToken = (string)JsonNode.Parse(Uri.UnescapeDataString(signIn.Split("authInfo=")[1]))!["accessToken"]!;
        BobId = SignInAndGetUserId(http, "bob@example.com");

        // The manager gets the whole redirect URL as its argument and must exit with 0 within 60
        // seconds.
        var manager = Start(Metadata("Manager"), signIn);
        manager.WaitForExit(60000);
        Assert.Equal(0, manager.ExitCode);

        // The first organization listed for Ann is taken as the test organization.
        OrganizationId = (string)Get("/v1/organizations")[0]!["organizationId"]!;
        Session = new HostSession();
        Session.Load(Path.Combine(plugin, "Zalsavex.Plugin.Grasshopper.dll"), TextWriter.Null);
    }

    public HostSession Session { get; }

    public Uri Api { get; }

    public string AccessToken { get; }

    public string OrganizationId { get; }

    public string BobId { get; }

    /// <summary>The organization input as a script component would hand it in.</summary>
    public string Organization => "@Zalsavex.AccountManagement.Common.Model.Organization{\"organizationId\":\"" + OrganizationId + "\",\"name\":\"Ann's\"}";

    /// <summary>
    /// Blocking authenticated GET returning parsed JSON; a non-success status makes GetStringAsync
    /// throw.
    /// </summary>
    public JsonNode Get(string path)
    {
        using var http = new HttpClient { BaseAddress = Api };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        return JsonNode.Parse(http.GetStringAsync(path).GetAwaiter().GetResult())!;
    }

    public void Dispose()
    {
        // Only the backend needs killing; the manager already exited in the constructor.
        backend.Kill(entireProcessTree: true);
        backend.WaitForExit();
        try
        {
            Directory.Delete(root, recursive: true);
        }
        catch (IOException)
        {
            // The plug-in's log files may still be open.
        }
    }

    /// <summary>
    /// Retries the form post every 500 ms while the backend refuses connections. After attempt 120
    /// the filter no longer matches and the exception propagates, about a minute in all. A reply
    /// other than a redirect fails the assert at once.
    /// </summary>
    private static string WaitForSignIn(HttpClient http, string user)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = http.PostAsync("/desktop-login", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["username"] = user,
                    ["password"] = "secret",
                })).GetAwaiter().GetResult();
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                return response.Headers.Location!.OriginalString;
            }
            catch (HttpRequestException) when (attempt < 120)
            {
                Thread.Sleep(500);
            }
        }
    }

    private string SignInAndGetUserId(HttpClient http, string user)
    {
        // Signs the user in the same way, then reads userGuid from /v1/user with that user's own
        // token.
        var token = (string)JsonNode.Parse(Uri.UnescapeDataString(WaitForSignIn(http, user).Split("authInfo=")[1]))!["accessToken"]!;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/user");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (string)JsonNode.Parse(http.Send(request).Content.ReadAsStringAsync().GetAwaiter().GetResult())!["userGuid"]!;
    }

    private static Process Start(string dll, params string[] args)
    {
        // Output and error are redirected and drained by no-op handlers, so a full pipe cannot
        // block the child.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        start.Environment["OTEL_EXPORTER_OTLP_ENDPOINT"] = "http://127.0.0.1:9";
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS assign a free loopback port, which is read and then released
        // when the listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Reads an AssemblyMetadata value of the test assembly; Single throws if the key is absent or
    /// repeated.
    /// </summary>
    private static string Metadata(string key) =>
        typeof(GrasshopperFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
}

/// <summary>
/// Binds the collection name used by ComponentTests to one shared GrasshopperFixture.
/// </summary>
[CollectionDefinition("Grasshopper")]
public sealed class GrasshopperCollection : ICollectionFixture<GrasshopperFixture>
{
}
