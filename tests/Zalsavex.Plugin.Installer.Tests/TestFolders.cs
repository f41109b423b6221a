using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Installer.Tests;

/// <summary>
/// The installer's folders come from the user's profile and temp folder, read once per process:
/// point them at a private folder before any installer class is touched.
/// </summary>
internal static class TestFolders
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zalsavex-installer-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UsePrivateFolders()
    {
        // LocalApplicationData (apps root, Velopack install folder) and ApplicationData (Revit add-ins).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", New("data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", New("config"));
        Environment.SetEnvironmentVariable("TMPDIR", New("tmp") + Path.DirectorySeparatorChar);
        // Telemetry goes to this machine, where nothing listens.
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", "http://127.0.0.1:4318");
    }

    public static string New(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Addin(string assembly = "Zalsavex.Plugin.Revit.dll") =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>\n  <AddIn Type=\"Application\">\n    <Name>Zalsavex</Name>\n"
        + $"    <Assembly>{assembly}</Assembly>\n    <FullClassName>Zalsavex.Plugin.Revit.PluginApplication</FullClassName>\n  </AddIn>\n</RevitAddIns>\n";

    /// <summary>An apps folder as the installer unpacks it: one folder per app.</summary>
    public static string AppsFolder(params string[] revitVersions)
    {
        var apps = New("apps");
        var manager = Directory.CreateDirectory(Path.Combine(apps, "ZalsavexPluginManager")).FullName;
        File.WriteAllText(Path.Combine(manager, "ZalsavexPluginManager.exe"), "exe");
        foreach (var version in revitVersions)
        {
            var revit = Directory.CreateDirectory(Path.Combine(apps, "RevitPlugin" + version)).FullName;
            File.WriteAllText(Path.Combine(revit, "ZalsavexRevit.addin"), Addin());
        }
        return apps;
    }
}
