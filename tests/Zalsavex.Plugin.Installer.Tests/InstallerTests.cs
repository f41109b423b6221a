/*
 * Drives the installer's scanning, per-application handlers and wizard against folders from
 * TestFolders and the Revit add-ins path in CommonConstants. The scanner matches folders under an
 * apps folder to handlers, each yielding a SupportedAppModel with plug-in root, target path and
 * IsChecked. Install and uninstall go through the model's handler. InstallSelectedPlugins and
 * UninstallAllPlugins report failures by name and version through a callback. Tests that need
 * Revit versions set the static InstalledTargetApps.RevitVersions themselves, and registry steps
 * succeed only on Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Installer.Common;
using Zalsavex.Plugin.Installer.Common.AppsManager;
using Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using Zalsavex.Plugin.Installer.Providers;
using Zalsavex.Plugin.Installer.ViewModels;

namespace Zalsavex.Plugin.Installer.Tests;

public class InstallerTests
{
    private static readonly NullLoggerFactory Loggers = NullLoggerFactory.Instance;

    private static AppAndPluginScanner Scanner(string apps) => new(apps, Loggers, NullLogger.Instance);

    private static string AddinsFolder(string version) => Path.Combine(CommonConstants.RevitAddinsPath, version);

    /// <summary>
    /// Returns the text at the Zalsavex assembly XPath of an .addin manifest, the dll path the
    /// asserts compare against.
    /// </summary>
    private static string AssemblyOf(string addinPath)
    {
        var document = new XmlDocument();
        document.Load(addinPath);
        return document.SelectSingleNode(CommonConstants.ZalsavexRevitAddinAssemblyXmlPath)!.InnerText;
    }

    [Fact]
    public void ScanOfTheCurrentAppsFolderFindsThePluginManagerAndTheInstalledRevitVersions()
    {
        // 2023 has a folder but is not in RevitVersions, RevitPlugin2025 has no manifest, and
        // Documentation matches no handler, so only the plug-in manager and Revit 2024 are found.
        var apps = TestFolders.AppsFolder("2023", "2024");
        Directory.CreateDirectory(Path.Combine(apps, "RevitPlugin2025"));     // no .addin inside
        Directory.CreateDirectory(Path.Combine(apps, "Documentation"));
        InstalledTargetApps.RevitVersions = new[] { "Revit2024", "Revit2025" };
        Directory.CreateDirectory(CommonPaths.AppsRoot);
        // SetupState goes through AppsDirectoryProvider, which must find the apps folder from this
        // configuration.
        AppsManagerConfiguration.UpdateCurrentAppsPath(CommonPaths.AppsRoot, "1.4.0", apps);

        var found = new SetupState(new AppsDirectoryProvider(), Loggers, NullLogger.Instance).InstallablePlugins
            .OrderBy(app => app.GeneralName).ToList();

        Assert.Equal(new[] { "PluginManager", "Revit 2024" }, found.Select(app => app.GeneralName));
        var manager = found[0];
        // The manager is hidden and checked, with its own folder as target; Revit's target is the
        // add-ins folder for its version.
        Assert.False(manager.IsVisible);
        Assert.True(manager.IsChecked);
        Assert.Equal(Path.Combine(apps, "ZalsavexPluginManager"), manager.AppPluginPath);
        var revit = found[1];
        Assert.Equal(("2024", 2024f), (revit.VersionString, revit.Version));
        Assert.Equal(Path.Combine(apps, "RevitPlugin2024"), revit.PluginRootPath);
        Assert.Equal(AddinsFolder("2024"), revit.AppPluginPath);
    }

    [Fact]
    public void ScanFindsNothingWithoutAnAppsFolder()
    {
        var missing = Path.Combine(TestFolders.Root, "no-such-apps");

        // A missing apps folder yields an empty list rather than an exception.
        Assert.Empty(new SetupState(new DefaultAppsDirectoryProvider(missing), Loggers, NullLogger.Instance).InstallablePlugins);
    }

    [Fact]
    public void RevitInstallPointsTheAddinAtTheVersionedDllAndCopiesItToTheAddinsFolder()
    {
        var root = Path.Combine(TestFolders.AppsFolder("2024"), "RevitPlugin2024");
        var addins = Path.Combine(TestFolders.New("Addins"), "2024");
        var handler = new RevitAppHandler(NullLogger.Instance);
        var app = new SupportedAppModel("Revit 2024", "2024", 2024f, true, true, root, addins, handler);

        // Install must rewrite the assembly path in the root's manifest to the versioned dll and
        // copy that manifest into the add-ins folder, so both point at the same dll.
        Assert.True(handler.InstallPlugin(app));

        var installed = Path.Combine(addins, "ZalsavexRevit.addin");
        var dll = Path.Combine(root, "Zalsavex.Plugin.Revit2024.dll");
        Assert.Equal(dll, AssemblyOf(installed));
        Assert.Equal(dll, AssemblyOf(Path.Combine(root, "ZalsavexRevit.addin")));
        Assert.Contains("<FullClassName>Zalsavex.Plugin.Revit.PluginApplication</FullClassName>", File.ReadAllText(installed));

        // Reinstalling overwrites; uninstalling removes the manifest, also when it is already gone.
        Assert.True(handler.InstallPlugin(app));
        Assert.True(handler.UninstallPlugin(app));
        Assert.False(File.Exists(installed));
        Assert.True(handler.UninstallPlugin(app));
    }

    [Fact]
    public void RevitInstallFailsWithoutCopyingWhenTheManifestIsBroken()
    {
        var root = TestFolders.New("RevitPlugin2024");
        // An unterminated XML manifest makes install return false, and no manifest reaches the
        // add-ins folder.
        File.WriteAllText(Path.Combine(root, "ZalsavexRevit.addin"), "<RevitAddIns><AddIn>");
        var addins = Path.Combine(TestFolders.New("Addins"), "2024");
        var handler = new RevitAppHandler(NullLogger.Instance);

        Assert.False(handler.InstallPlugin(new SupportedAppModel("Revit 2024", "2024", 2024f, true, true, root, addins, handler)));
        Assert.False(File.Exists(Path.Combine(addins, "ZalsavexRevit.addin")));
    }

    [Fact]
    public void RhinoRegistrationGoesAsFarAsTheRegistryAllows()
    {
        var handler = new RhinoAppHandler(NullLogger.Instance);
        var root = Directory.CreateDirectory(Path.Combine(TestFolders.New("apps"), "RhinoPlugin8")).FullName;

        // RhinoPlugin8 gives Rhino 8 with version 8, while a plain RhinoPlugin folder gives no
        // match.
        var app = handler.IsDirectoryMatchToThisHandler(root)!;
        Assert.Equal(("Rhino 8", "8", 8f), (app.GeneralName, app.VersionString, app.Version));
        Assert.Null(handler.IsDirectoryMatchToThisHandler(Directory.CreateDirectory(Path.Combine(root, "..", "RhinoPlugin")).FullName));

        // The plug-in is registered in the Windows registry (HKCU\Software\McNeel\Rhinoceros\8.0\Plug-Ins\<id>).
        var installed = handler.InstallPlugin(app);
        var uninstalled = handler.UninstallPlugin(app);
        // Both steps succeed only on Windows, where the registry exists.
        Assert.Equal(OperatingSystem.IsWindows(), installed);
        Assert.Equal(OperatingSystem.IsWindows(), uninstalled);
    }

    [Fact]
    public void PluginManagerIsMatchedByItsExecutableAndRegistersTheProtocolWhereThereIsARegistry()
    {
        var handler = new PluginManagerAppHandler(NullLogger.Instance);
        var apps = TestFolders.AppsFolder();
        var managerFolder = Path.Combine(apps, "ZalsavexPluginManager");
        var emptyManagerFolder = Directory.CreateDirectory(Path.Combine(TestFolders.New("other"), "ZalsavexPluginManager")).FullName;

        // A ZalsavexPluginManager folder without the executable does not match. IsInstallable
        // turns the match from the prepared apps folder into an app that targets that folder.
        Assert.Null(handler.IsDirectoryMatchToThisHandler(emptyManagerFolder));
        var app = handler.IsInstallable(handler.IsDirectoryMatchToThisHandler(managerFolder));
        Assert.Equal(managerFolder, app.AppPluginPath);

        // HKCU\Software\Classes\zalsavex; off Windows both steps stop at the registry.
        Assert.Equal(OperatingSystem.IsWindows(), handler.InstallPlugin(app));
        Assert.Equal(OperatingSystem.IsWindows(), handler.UninstallPlugin(app));
    }

    [Fact]
    public void NextOnTheWelcomeStepRestoresDuplicatesInstallsTheCheckedAndUninstallsTheUnchecked()
    {
        var apps = TestFolders.AppsFolder("2024", "2025");
        // Each code.DUP file in DUPLICATES must replace the placeholder _DUP_code_Name in a
        // plug-in folder, ending up as Name with the stored content.
        var duplicates = Directory.CreateDirectory(Path.Combine(apps, "DUPLICATES")).FullName;
        File.WriteAllText(Path.Combine(duplicates, "12345_abcdef12.DUP"), "shared library");
        File.WriteAllText(Path.Combine(apps, "RevitPlugin2024", "_DUP_12345_abcdef12_Shared.dll"), "");
        // The packer's names carry a longer duplicate code too.
        File.WriteAllText(Path.Combine(duplicates, "16385_8445388530312872149.DUP"), "resources");
        File.WriteAllText(Path.Combine(apps, "RevitPlugin2024", "_DUP_16385_8445388530312872149_Shared.resources.dll"), "");
        InstalledTargetApps.RevitVersions = new[] { "Revit2024", "Revit2025" };
        var scanner = Scanner(apps);
        // 2025 gets an installed manifest and is unchecked, so Next must remove it while
        // installing the checked 2024.
        var plugins = scanner.SearchForInstallablePlugins().Where(app => app.GeneralName.StartsWith("Revit")).ToList();
        var revit2025 = plugins.Single(app => app.VersionString == "2025");
        Directory.CreateDirectory(revit2025.AppPluginPath);
        File.WriteAllText(Path.Combine(revit2025.AppPluginPath, "ZalsavexRevit.addin"), TestFolders.Addin());
        revit2025.IsChecked = false;
        var window = new MainWindowViewModel(plugins, scanner);

        // The wizard starts with no step. One Next runs restore, install and uninstall and lands
        // on the finished step, which can go next but not back.
        Assert.Null(window.CurrentStep);
        window.GoNextCommand.Execute(null);

        Assert.Equal("shared library", File.ReadAllText(Path.Combine(apps, "RevitPlugin2024", "Shared.dll")));
        Assert.Equal("resources", File.ReadAllText(Path.Combine(apps, "RevitPlugin2024", "Shared.resources.dll")));
        Assert.Equal(Path.Combine(apps, "RevitPlugin2024", "Zalsavex.Plugin.Revit2024.dll"),
            AssemblyOf(Path.Combine(AddinsFolder("2024"), "ZalsavexRevit.addin")));
        Assert.False(File.Exists(Path.Combine(revit2025.AppPluginPath, "ZalsavexRevit.addin")));
        var finished = Assert.IsType<FinishedViewModel>(window.CurrentStep);
        Assert.True(finished.CanGoNext);
        Assert.False(finished.CanGoBack);
    }

    [Fact]
    public void AFailedInstallStopsTheRemainingInstallsButNotTheUninstalls()
    {
        var apps = TestFolders.AppsFolder("2023", "2024", "2025");
        // 2023's manifest is not XML, so its install fails. 2024 is checked but never installed
        // after that, while 2025, unchecked and present, is still uninstalled.
        File.WriteAllText(Path.Combine(apps, "RevitPlugin2023", "ZalsavexRevit.addin"), "not xml");
        var handler = new RevitAppHandler(NullLogger.Instance);
        var installed = new Dictionary<string, string>();
        var list = new[] { "2023", "2024", "2025" }.Select(version =>
        {
            var addins = Path.Combine(TestFolders.New("Addins"), version);
            installed[version] = Path.Combine(addins, "ZalsavexRevit.addin");
            // The fourth argument, false only for 2025, is what leaves 2025 to be uninstalled.
            return new SupportedAppModel("Revit " + version, version, float.Parse(version), version != "2025", true,
                Path.Combine(apps, "RevitPlugin" + version), addins, handler);
        }).ToList();
        Directory.CreateDirectory(list[2].AppPluginPath);
        File.WriteAllText(installed["2025"], TestFolders.Addin());
        var failures = new List<(string, string)>();

        // Only the failed install is reported, once, with the app's name and version string.
        Scanner(apps).InstallSelectedPlugins(list, (name, version) => failures.Add((name, version)));

        Assert.Equal(new[] { ("Revit 2023", "2023") }, failures);
        Assert.False(File.Exists(installed["2023"]));
        Assert.False(File.Exists(installed["2024"]));
        Assert.False(File.Exists(installed["2025"]));
    }

    [Fact]
    public void UninstallAllGoesOnPastFailuresAndReportsEach()
    {
        var handler = new RevitAppHandler(NullLogger.Instance);
        var addins = Path.Combine(TestFolders.New("Addins"), "2024");
        Directory.CreateDirectory(addins);
        File.WriteAllText(Path.Combine(addins, "ZalsavexRevit.addin"), TestFolders.Addin());
        // Orphan has no handler and empty paths, so its uninstall fails and is reported; Revit
        // 2024 after it is still uninstalled.
        var apps = new List<SupportedAppModel>
        {
            new("Orphan", "1", 1f, true, true, "", "", null),
            new("Revit 2024", "2024", 2024f, true, true, "", addins, handler),
        };
        var failures = new List<string>();

        Scanner(TestFolders.New("apps")).UninstallAllPlugins(apps, (name, _) => failures.Add(name));

        Assert.Equal(new[] { "Orphan" }, failures);
        Assert.False(File.Exists(Path.Combine(addins, "ZalsavexRevit.addin")));
    }
}
