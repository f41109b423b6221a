using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Rhino.Tests;

public class LoadTests
{
    /// <summary>A build output of this configuration, e.g. the plug-in's folder with what it ships.</summary>
    private static string Output(string project, string framework)
    {
        var testFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var root = new DirectoryInfo(testFolder);
        while (!File.Exists(Path.Combine(root.FullName, "Zalsavex.sln"))) root = root.Parent!;
        var configuration = new DirectoryInfo(testFolder).Parent!.Name;
        return Path.Combine(root.FullName, project, "bin", configuration, framework);
    }

    [Fact]
    public void PluginLoadsInTheHostProgramAndRegistersItsCommands()
    {
        // The stand-in Rhino program: its executable is named Rhino, the host the plug-in checks for.
        var rhino = Path.Combine(Output("stubs/Rhino/RhinoHost", "net10.0"), OperatingSystem.IsWindows() ? "Rhino.exe" : "Rhino");
        var plugIn = Path.Combine(Output("projects/Zalsavex.Plugin.Rhino", "net10.0-windows"), "Zalsavex.Plugin.Rhino.dll");
        var start = new ProcessStartInfo(rhino, ["--plugin", plugIn])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var host = Process.Start(start)!;
        host.StandardInput.WriteLine("quit");
        var output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60_000));

        Assert.Contains("commands: Plugin (Plugin), ZalsavexPluginAddComment (ZalsavexPluginAddComment)", output);
        Assert.DoesNotContain(UIStrings.UserMessage_PluginHostIsNotSupported, output);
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
