/*
 * Builds a real apps root on disk with version folders and copies the placed program into the
 * current one. It starts the manager through AppsManagerLauncher and checks the exit code and
 * which folders remain. Each test rebuilds CommonPaths.AppsRoot from nothing via AppsRoot, and the
 * last test runs the placed program directly with a bad argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Installer.Common;
using Zalsavex.Plugin.Installer.Common.AppsManager;

namespace Zalsavex.Plugin.Installer.Tests;

/// <summary>
/// The apps manager as the installer starts it: AppsManagerLauncher runs the program that the
/// installer's build placed in apps/InstallerAppsManager, from the current version's folder.
/// </summary>
public class AppsManagerTests
{
    /// <summary>
    /// Folder beside the test binaries where the installer build places the manager program.
    /// </summary>
    private static readonly string PlacedProgram = Path.Combine(AppContext.BaseDirectory, "apps", "InstallerAppsManager");

    /// <summary>A fresh apps root holding version folders; the last one is current and carries the program.</summary>
    private static string AppsRoot(params string[] versions)
    {
        // Deletes any earlier apps root, so each test starts with only the versions it names.
        if (Directory.Exists(CommonPaths.AppsRoot))
        {
            Directory.Delete(CommonPaths.AppsRoot, true);
        }
        string current = "";
        foreach (var version in versions)
        {
            current = Path.Combine(CommonPaths.AppsRoot, version);
            // Every version folder gets a RevitPlugin2024 folder holding a manifest.
            var revit = Directory.CreateDirectory(Path.Combine(current, "RevitPlugin2024")).FullName;
            File.WriteAllText(Path.Combine(revit, "ZalsavexRevit.addin"), TestFolders.Addin());
        }
        // Only the last version gets the program and is recorded as current; versions must not be
        // empty, since versions[^1] needs an entry.
        CopyTree(PlacedProgram, Path.Combine(current, "InstallerAppsManager"));
        AppsManagerConfiguration.UpdateCurrentAppsPath(CommonPaths.AppsRoot, versions[^1], current);
        return current;
    }

    /// <summary>
    /// Recursive copy; File.Copy throws if a target file already exists.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
        foreach (var directory in Directory.GetDirectories(from))
        {
            CopyTree(directory, Path.Combine(to, Path.GetFileName(directory)));
        }
    }

    private static int Finished(Process process)
    {
        // Fails if the process runs past 60 seconds, then returns its exit code.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    [Fact]
    public void CleanupKeepsOnlyTheCurrentVersionOnceNoMoveIsPending()
    {
        var current = AppsRoot("1.3.0", "1.4.0");
        var old = Path.Combine(CommonPaths.AppsRoot, "1.3.0");
        var launcher = new AppsManagerLauncher(NullLogger.Instance);

        // While a move is requested Cleanup still exits 0 but keeps 1.3.0. Once the flag is
        // cleared it deletes 1.3.0 and keeps the current version's files and apps.json.
        AppsManagerConfiguration.SetIsMoveAppsRequested(CommonPaths.AppsRoot, true, "1.4.0", current);
        Assert.Equal(0, Finished(launcher.Cleanup(new DefaultAppsDirectoryProvider(current))));
        Assert.True(Directory.Exists(old));

        AppsManagerConfiguration.SetIsMoveAppsRequested(CommonPaths.AppsRoot, false, "1.4.0", current);
        Assert.Equal(0, Finished(launcher.Cleanup(new DefaultAppsDirectoryProvider(current))));
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(current, "RevitPlugin2024", "ZalsavexRevit.addin")));
        Assert.True(File.Exists(Path.Combine(CommonPaths.AppsRoot, "apps.json")));
    }

    [Fact]
    public void FullUninstallRemovesTheRevitManifestAndTheAppsRoot()
    {
        var current = AppsRoot("1.3.0", "1.4.0");
        // This manifest in the Revit add-ins folder points at the current version's dll; full
        // uninstall must delete it together with the whole apps root.
        var addins = Directory.CreateDirectory(Path.Combine(CommonConstants.RevitAddinsPath, "2024")).FullName;
        var manifest = Path.Combine(addins, "ZalsavexRevit.addin");
        File.WriteAllText(manifest, TestFolders.Addin(Path.Combine(current, "RevitPlugin2024", "Zalsavex.Plugin.Revit2024.dll")));

        var exitCode = Finished(new AppsManagerLauncher(NullLogger.Instance).FullUninstall(new DefaultAppsDirectoryProvider(current)));

        Assert.Equal(0, exitCode);
        Assert.False(File.Exists(manifest));
        Assert.False(Directory.Exists(CommonPaths.AppsRoot));
    }

    [Fact]
    public void AnUnknownArgumentEndsWithTheUsageAndNonZero()
    {
        // Clean is not an accepted command, so the usage on standard error must name
        // Cleanup|FullUninstall.
        var start = new ProcessStartInfo(Path.Combine(PlacedProgram, "InstallerAppsManager.exe"), "Clean") { RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall the exit.
        var error = process.StandardError.ReadToEnd();

        Assert.NotEqual(0, Finished(process));
        Assert.Contains("Cleanup|FullUninstall", error);
    }
}
