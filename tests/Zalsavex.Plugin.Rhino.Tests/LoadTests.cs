using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class LoadTests
{
    /// <summary>
    /// The host program (its executable is named Rhino, the host the plug-in checks for) loads the plug-in: its
    /// commands register, then OnLoad builds and starts the plug-in host and fails at PluginFacade, whose ModalsHelper
    /// needs WPF; the host reports the failed load. The plug-in is a copy of its build output with the settings the
    /// fixture wrote (its backend stand-in).
    /// </summary>
    [Fact]
    public void PluginRegistersItsCommandsAndFailsToLoadInTheHostProgram()
    {
        var testFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var root = new DirectoryInfo(testFolder);
        while (!File.Exists(Path.Combine(root.FullName, "Zalsavex.sln"))) root = root.Parent!;
        string Output(string project) => Path.Combine(root.FullName, project, "bin", new DirectoryInfo(testFolder).Parent!.Name, "net10.0-windows");
        var plugInFolder = Directory.CreateTempSubdirectory("rhino-plugin-").FullName;
        foreach (var file in Directory.GetFiles(Output("projects/Zalsavex.Plugin.Rhino")))
        {
            File.Copy(file, Path.Combine(plugInFolder, Path.GetFileName(file)));
        }
        File.Copy(Path.Combine(testFolder, "rhino-settings.json"), Path.Combine(plugInFolder, "rhino-settings.json"), true);
        var host = Path.Combine(Output("stubs/Rhino/RhinoHost"), OperatingSystem.IsWindows() ? "Rhino.exe" : "Rhino");
        var start = new ProcessStartInfo(host, ["--plugin", Path.Combine(plugInFolder, "Zalsavex.Plugin.Rhino.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var rhino = Process.Start(start)!;
        rhino.StandardInput.WriteLine("quit");
        var output = rhino.StandardOutput.ReadToEnd();
        Assert.True(rhino.WaitForExit(60_000));

        Assert.Contains("plug-in Zalsavex.Plugin.Rhino.dll: ErrorNoDialog", output);
        Assert.Contains("commands: Plugin (Plugin), ZalsavexPluginAddComment (ZalsavexPluginAddComment)", output);
    }

    [Fact]
    public void PluginInAnotherProgramRegistersNothingAndFailsToLoad()
    {
        RhinoSession.Start(new Version(8, 0), null);
        var before = Command.RegisteredCommands.Count;

        var (plugIn, result, _) = RhinoSession.LoadPlugIn(typeof(PluginApplication).Assembly.Location);

        Assert.IsType<PluginApplication>(plugIn);
        Assert.Equal(LoadReturnCode.ErrorShowDialog, result);
        Assert.Equal(before, Command.RegisteredCommands.Count);
        Assert.Contains(UIStrings.UserMessage_PluginHostIsNotSupported, RhinoApp.CommandHistory);
    }
}
