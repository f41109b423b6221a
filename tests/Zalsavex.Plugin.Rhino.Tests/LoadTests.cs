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
    /// <summary>The stand-in Rhino program (its executable is named Rhino, the host the plug-in checks for).</summary>
    private static string HostProgram()
    {
        var testFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var root = new DirectoryInfo(testFolder);
        while (!File.Exists(Path.Combine(root.FullName, "Zalsavex.sln"))) root = root.Parent!;
        var configuration = new DirectoryInfo(testFolder).Parent!.Name;
        return Path.Combine(root.FullName, "stubs", "Rhino", "RhinoHost", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "Rhino.exe" : "Rhino");
    }

    [Fact]
    public void PluginLoadsInTheHostProgramAndRegistersItsCommands()
    {
        var start = new ProcessStartInfo(HostProgram(), ["--plugin", Path.Combine(AppContext.BaseDirectory, "Zalsavex.Plugin.Rhino.dll")])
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
