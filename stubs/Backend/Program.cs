// Stand-in for the product's backend, which can't be had on this machine: one ASP.NET Core program on 127.0.0.1
// that keeps everything in memory and serves what the plug-in core calls:
//   - REST /v1/... (users, organizations, permission checks, projects, boards, assets, changesets, representations
//     with their upload target, artifacts, comments, user settings, community auth, accounts), RestApi.cs;
//   - the gRPC persistence service of backend 2 on Zalsavex.Data's messages, PersistenceService.cs;
//   - the SignalR hub of backend 1 and the notification web socket of backend 2, Notifications.cs;
//   - the desktop-login page that signs a user of the sign-in stand-in in, DesktopLogin.cs;
//   - the installer release feed (releases.win.json), served from a folder.
// Settings (appsettings.json, "Backend" section, or --Backend:Port=... on the command line): Port (HTTP/1.1 for
// REST, hub, web socket, login page, feed and uploads), GrpcPort (HTTP/2 without TLS for gRPC), ReleasesFolder,
// ClientId and PoolId (handed to the plug-in with the sign-in), SeedUsers (--Backend:SeedUsers:0=e-mail:password:Name
// adds a user to the sign-in stand-in's store). Access tokens are checked with the signing key of the
// sign-in stand-in's store (ZALSAVEX_COGNITO_STORE).
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;

namespace Backend.StandIn;

public static class BackendProgram
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        foreach (var address in Addresses(app))
        {
            Console.WriteLine($"Backend stand-in listening on {address}");
        }

        await app.WaitForShutdownAsync();
    }

    /// <summary>Builds the stand-in; the ports and folders come from the "Backend" settings.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var settings = builder.Configuration.GetSection("Backend").Get<BackendSettings>() ?? new BackendSettings();
        foreach (var seed in settings.SeedUsers)
        {
            // "e-mail:password[:display name]": a user of the sign-in stand-in, who can then use the login page.
            var parts = seed.Split(':', 3);
            Cognito.StandIn.CognitoUserStore.Open().AddUser(parts[0], parts.Length > 1 ? parts[1] : string.Empty, parts[0], parts.Length > 2 ? parts[2] : null);
        }

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, settings.Port, o => o.Protocols = HttpProtocols.Http1);
            // gRPC over plain http needs HTTP/2 with prior knowledge, which Kestrel offers only on an HTTP/2-only endpoint.
            kestrel.Listen(IPAddress.Loopback, settings.GrpcPort, o => o.Protocols = HttpProtocols.Http2);
            kestrel.Limits.MaxRequestBodySize = null;
        });

        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<TokenValidator>();
        builder.Services.AddSingleton<BackendState>();
        builder.Services.AddSingleton<NotificationSockets>();
        builder.Services.AddSingleton<Notifier>();
        builder.Services.AddGrpc(o =>
        {
            o.MaxReceiveMessageSize = null;
            o.MaxSendMessageSize = null;
        });
        builder.Services.AddSignalR().AddJsonProtocol(o => JsonHelpers.Apply(o.PayloadSerializerOptions));
        builder.Services.AddRequestDecompression();

        var app = builder.Build();
        app.UseRequestDecompression();
        app.UseWebSockets();
        app.UseMiddleware<TokenMiddleware>();

        var releases = Path.GetFullPath(settings.ReleasesFolder, AppContext.BaseDirectory);
        Directory.CreateDirectory(releases);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(releases),
            RequestPath = "/releases",
            ServeUnknownFileTypes = true,
        });

        app.MapGrpcService<PersistenceService>();
        app.MapHub<NotificationHub>("/v1/hub");
        app.MapNotificationSockets();
        app.MapDesktopLogin();
        app.MapRestApi();
        return app;
    }

    /// <summary>The addresses the stand-in listens on once started: the HTTP/1.1 one first, then the gRPC one.</summary>
    public static IReadOnlyList<string> Addresses(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.ToList();
}

public sealed class BackendSettings
{
    public int Port { get; set; } = 5080;

    public int GrpcPort { get; set; } = 5081;

    public string ReleasesFolder { get; set; } = "releases";

    public string ClientId { get; set; } = "backend-stand-in";

    public string PoolId { get; set; } = "local_BackendStandIn";

    public List<string> SeedUsers { get; set; } = new();
}
