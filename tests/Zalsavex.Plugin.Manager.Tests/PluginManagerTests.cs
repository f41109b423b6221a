using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;
using Zalsavex.Plugin.Auth;

namespace Zalsavex.Plugin.Manager.Tests;

public class PluginManagerTests
{
    /// <summary>
    /// A module initializer runs before any test in the assembly, so every credentials read and
    /// write below uses this run's temp folder. The OTLP endpoint points telemetry at loopback.
    /// </summary>
    [ModuleInitializer]
    internal static void UsePrivateTempFolder()
    {
        // The credentials file lives under the temp folder; keep this run's apart from the user's.
        var temp = Path.Combine(Path.GetTempPath(), "zalsavex-manager-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318");
    }

    [Fact]
    public void AuthRedirectWithCredentialsJsonSavesEncryptedCredentials()
    {
        // The credentials go in as JSON, URL-escaped into the authInfo query value, exactly as a
        // browser redirect would deliver them.
        var json = "{\"refreshToken\":\"rt-1\",\"accessToken\":\"at-1\",\"clientId\":\"client\",\"poolId\":\"eu-west-1_pool\",\"userDisplayName\":\"Ann Lee\",\"email\":\"ann@example.com\"}";
        var url = "zalsavex://auth?authInfo=" + Uri.EscapeDataString(json);

        using var manager = new PluginManager();
        // Run returns 0 once the credentials are saved.
        Assert.Equal(0, manager.Run(new[] { url }));

        Assert.True(File.Exists(UserCredentialsHelper.GetAuthFilePath()));
        // The file must not contain the plain refresh token, which shows it is stored encrypted,
        // while LoadAndDecrypt returns every field.
        Assert.DoesNotContain("rt-1", File.ReadAllText(UserCredentialsHelper.GetAuthFilePath()));
        var creds = UserCredentialsHelper.LoadAndDecrypt();
        Assert.NotNull(creds);
        Assert.Equal("rt-1", creds!.RefreshToken);
        Assert.Equal("at-1", creds.AccessToken);
        Assert.Equal("client", creds.ClientId);
        Assert.Equal("eu-west-1_pool", creds.PoolId);
        Assert.Equal("Ann Lee", creds.UserDisplayName);
        Assert.Equal("ann@example.com", creds.Email);
    }

    [Fact]
    public void AuthRedirectWithBareTokenKeepsItAsRefreshToken()
    {
        using var manager = new PluginManager();
        // An authInfo value that is not JSON is stored as the refresh token alone. Client id and
        // email become empty strings, and the access token stays null.
        Assert.Equal(0, manager.Run(new[] { "zalsavex://auth?authInfo=bare-refresh-token" }));

        var creds = UserCredentialsHelper.LoadAndDecrypt();
        Assert.NotNull(creds);
        Assert.Equal("bare-refresh-token", creds!.RefreshToken);
        Assert.Equal(string.Empty, creds.ClientId);
        Assert.Equal(string.Empty, creds.Email);
        Assert.Null(creds.AccessToken);
    }

    [Fact]
    public void UrlWithoutAuthInfoExitsWithOne()
    {
        // The failure path waits for a key press, so the manager runs on a terminal here.
        var (exitCode, output, temp) = RunManagerOnTerminal("zalsavex://auth?other=1");

        // Exit code 1 together with the printed message marks the failure path.
        Assert.Equal(1, exitCode);
        Assert.Contains("Credentials could not be saved", output);
        // Passes when this run's temp folder has no Auth folder or no credentials file in it.
        Assert.False(Directory.Exists(Path.Combine(temp, "Zalsavex", "Auth"))
            && File.Exists(Path.Combine(temp, "Zalsavex", "Auth", "auth_info_enc.zalsavex")));
    }

    [Fact]
    public void RegisterGoesAsFarAsTheRegistryAllows()
    {
        var (exitCode, output, _) = RunManagerOnTerminal("--register");

        // The protocol is registered in the Windows registry; elsewhere it fails cleanly.
        Assert.Equal(OperatingSystem.IsWindows() ? 0 : 1, exitCode);
        // Off Windows the manager must report which protocol it failed to register.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Contains("Failed to register protocol handler zalsavex", output);
        }
    }

    [Fact]
    public void RegisterOnMonoWritesTheProtocolHandlerIntoMonosRegistry()
    {
        // The path of the net48 executable comes from assembly metadata with the key
        // ManagerNet48Exe. Single throws unless exactly one such attribute exists.
        var exe = Path.GetFullPath(typeof(PluginManagerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "ManagerNet48Exe").Value!);
        // A fresh HOME per run gives Mono an empty registry and keeps the user's own untouched.
        var home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);

        // The first run registers; the second finds the handler already registered for this executable.
        for (var run = 0; run < 2; run++)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(exe);
            start.ArgumentList.Add("--register");
            start.Environment["HOME"] = home;
            start.Environment["TMPDIR"] = home + Path.DirectorySeparatorChar;
            using var process = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill and block the child.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60_000), "the manager did not exit");
            // The collected error text becomes the assertion message when the exit code is not 0.
            Assert.True(process.ExitCode == 0, error.Result);
        }

        // Mono keeps each registry key as a folder with a values.xml file. The key's default value
        // is the one whose name attribute is empty, and it must hold the quoted executable
        // followed by "%1".
        var command = XDocument.Load(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes", "zalsavex", "shell", "open", "command", "values.xml"));
        Assert.Equal($"\"{exe}\" \"%1\"", command.Root!.Elements("value").Single(value => (string?)value.Attribute("name") == string.Empty).Value);
    }

    /// <summary>
    /// Runs the manager under script, which gives it a terminal: -q keeps script quiet, -e passes
    /// on the child's exit code, -c runs the command, and the session log goes to /dev/null. The
    /// argument is single-quoted inside that command.
    /// </summary>
    private static (int ExitCode, string Output, string Temp) RunManagerOnTerminal(string argument)
    {
        var temp = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var dll = Path.Combine(AppContext.BaseDirectory, "ZalsavexPluginManager.dll");
        var start = new ProcessStartInfo("script")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-qec", $"dotnet \"{dll}\" '{argument}'", "/dev/null" })
        {
            start.ArgumentList.Add(arg);
        }

        start.Environment["TMPDIR"] = temp + Path.DirectorySeparatorChar;
        using var process = Process.Start(start)!;
        // Sends a newline for the key press that the failure path waits for. Input is closed only
        // after the process exits.
        process.StandardInput.Write("\n");
        process.StandardInput.Flush();
        // Output is read asynchronously before waiting, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the manager did not exit");
        process.StandardInput.Close();
        // The temp folder is returned so callers can check what the manager wrote there.
        return (process.ExitCode, output.Result, temp);
    }
}
