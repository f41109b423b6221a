using Xunit;
using Zalsavex.Plugin.UI.Abstractions;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class MainThreadTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// A function that fails on Rhino's UI thread, called through the plug-in's dispatcher from another thread (as
    /// the dialogs are shown): its exception reaches the caller, which is not left waiting.
    /// </summary>
    [Fact]
    public void FailureOnTheUiThreadReachesTheCallingThread()
    {
        NewDocument();
        var dispatcher = plugin.Get<IMainThreadDispatcher>();

        var call = Task.Run(() => dispatcher.Invoke<bool>(() => throw new InvalidOperationException("No dialog")));

        Assert.True(PumpUntil(() => call.IsCompleted));
        Assert.Equal("No dialog", Assert.Throws<InvalidOperationException>(() => call.GetAwaiter().GetResult()).Message);
    }
}
