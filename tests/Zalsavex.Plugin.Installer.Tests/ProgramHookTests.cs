/*
 * Drives the installer's Velopack hooks by reflection on Program's private static methods, then
 * reads back the apps.json record under CommonPaths.AppsRoot and what
 * Program.AppsDirectoryProvider reports as the current apps folder. RunHook binds a named method
 * to a VelopackHook delegate and calls it with a parsed version, and MoveApps calls the two-string
 * overload. All tests share the apps root and Program's static state, so each one builds the
 * folders it needs and does not rely on a previous test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Velopack;
using Xunit;
using Zalsavex.Plugin.Installer.Common;
using Zalsavex.Plugin.Installer.Common.AppsManager;

namespace Zalsavex.Plugin.Installer.Tests;

/// <summary>
/// Program.Main hands these methods to Velopack, which calls them with the version from its
/// command line (e.g. "--veloapp-install 1.4.0") and exits; Main itself starts WPF, which does not
/// run here.
/// </summary>
public class ProgramHookTests
{
    /// <summary>
    /// Looks up a private static method by name and binds it to VelopackHook. CreateDelegate throws
    /// if the method's signature does not match, and SemanticVersion.Parse turns a string such as
    /// "1.4.0" into the version Velopack would pass.
    /// </summary>
    private static void RunHook(string name, string version)
    {
        var method = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        var hook = (VelopackHook)Delegate.CreateDelegate(typeof(VelopackHook), method);
        hook(SemanticVersion.Parse(version));
    }

    /// <summary>
    /// The type array selects the overload taking (string, string). The boxed result is unboxed to
    /// bool: true when apps were moved, false when there was nothing to move.
    /// </summary>
    private static bool MoveApps(string installerVersion, string installPath) =>
        (bool)typeof(Program).GetMethod("MoveApps", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(string), typeof(string) })!
            .Invoke(null, new object[] { installerVersion, installPath })!;

    /// <summary>
    /// Parses apps.json anew on every call, so each read shows the latest write.
    /// </summary>
    private static JsonElement AppsJson() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(CommonPaths.AppsRoot, "apps.json"))).RootElement;

    [Fact]
    public void InstallHookRecordsAMoveForTheNextStart()
    {
        // Removes the apps root so the hook writes a new apps.json instead of reading one that an
        // earlier test left.
        if (Directory.Exists(CommonPaths.AppsRoot))
        {
            Directory.Delete(CommonPaths.AppsRoot, true);
        }

        RunHook("OnAppInstall", "1.4.0");

        var json = AppsJson();
        Assert.True(json.GetProperty("IsMoveAppsRequested").GetBoolean());
        // The current path stays empty until a move has recorded one.
        Assert.Equal("", json.GetProperty("Current").GetProperty("Path").GetString());
        // Until the move, the current apps are the ones Velopack unpacked.
        Assert.Equal(Path.Combine(CommonPaths.InstallationPath, "current", "apps"), Program.AppsDirectoryProvider.GetCurrentVersion());
    }

    [Fact]
    public void MoveAppsPutsThePayloadIntoAVersionFolderAndMakesItCurrent()
    {
        // Mirrors Velopack's layout: the unpacked apps sit in current/apps, one folder per app.
        var install = TestFolders.New("ZalsavexPluginsSetup");
        var payload = Directory.CreateDirectory(Path.Combine(install, "current", "apps", "RevitPlugin2024")).FullName;
        File.WriteAllText(Path.Combine(payload, "ZalsavexRevit.addin"), TestFolders.Addin());
        // As on a real install, the hook first records the move request that MoveApps then carries
        // out.
        RunHook("OnAppInstall", "1.4.0");

        Assert.True(MoveApps("1.4.0", install));

        var moved = Path.Combine(CommonPaths.AppsRoot, "1.4.0");
        Assert.True(File.Exists(Path.Combine(moved, "RevitPlugin2024", "ZalsavexRevit.addin")));
        // After the move the source apps folder is gone, the request flag is cleared, and the
        // version folder is recorded as current.
        Assert.False(Directory.Exists(Path.Combine(install, "current", "apps")));
        Assert.False(AppsManagerConfiguration.IsMoveAppsRequested(CommonPaths.AppsRoot));
        Assert.Equal("1.4.0", AppsJson().GetProperty("Current").GetProperty("Version").GetString());
        Assert.Equal(moved, Program.AppsDirectoryProvider.GetCurrentVersion());

        // The same version again goes beside the first; without a payload nothing moves.
        Directory.CreateDirectory(Path.Combine(install, "current", "apps", "RhinoPlugin8"));
        // A folder named 1.4.0 already exists, so the new one gets "-" and eight lowercase hex
        // characters appended and becomes current in its place.
        Assert.True(MoveApps("1.4.0", install));
        var second = Program.AppsDirectoryProvider.GetCurrentVersion();
        Assert.Matches(@"1\.4\.0-[0-9a-f]{8}$", second);
        Assert.True(Directory.Exists(Path.Combine(second, "RhinoPlugin8")));
        // The payload was moved away by the previous call, so this call finds no apps folder and
        // returns false.
        Assert.False(MoveApps("1.4.0", install));
    }

    [Fact]
    public void UninstallHookStartsTheAppsManagerFullUninstallInTheAppsRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            return; // the apps manager below is a shell script
        }

        var current = TestFolders.New("1.4.0");
        var managerFolder = Directory.CreateDirectory(Path.Combine(current, "InstallerAppsManager")).FullName;
        var record = Path.Combine(current, "ran.txt");
        var manager = Path.Combine(managerFolder, "InstallerAppsManager.exe");
        // The script echoes its arguments and its working directory into ran.txt. echo ends the
        // line with a newline, and the polling loop waits for it.
        File.WriteAllText(manager, $"#!/bin/sh\necho \"$@\" \"$(pwd)\" > '{record}'\n");
        File.SetUnixFileMode(manager, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(CommonPaths.AppsRoot);
        // Records this folder as current, so the uninstall hook finds InstallerAppsManager under
        // it.
        AppsManagerConfiguration.UpdateCurrentAppsPath(CommonPaths.AppsRoot, "1.4.0", current);

        RunHook("OnAppUninstall", "1.4.0");

        Assert.True(Program.IsUninstallRequested);
        var stopwatch = Stopwatch.StartNew();
        // The manager runs as a separate process. The loop polls every 50 ms for up to 30 s and
        // waits for the trailing newline so it never reads a half-written file.
        while (!(File.Exists(record) && File.ReadAllText(record).EndsWith("\n")) && stopwatch.Elapsed < TimeSpan.FromSeconds(30))
        {
            System.Threading.Thread.Sleep(50);
        }
        // Expects the single argument FullUninstall and the apps root as the manager's working
        // directory.
        Assert.Equal("FullUninstall " + CommonPaths.AppsRoot, File.ReadAllText(record).Trim());
    }
}
