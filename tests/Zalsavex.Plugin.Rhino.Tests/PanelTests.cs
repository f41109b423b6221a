using Rhino;
using Rhino.UI;
using Xunit;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.UI.Views;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class PanelTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// The Plugin command opens the registered panel and, run again, closes it; the visibility reaches the panel's
    /// view-models. Opened, Rhino creates the panel, whose content holds the web view of NoodleView (its page is
    /// WebView2, which can't start here) in a WinForms scroll panel, inside WPF, inside Eto.
    /// </summary>
    [Fact]
    public void PluginCommandTogglesThePanelWithTheWebView()
    {
        NewDocument();
        var visibility = new List<bool>();
        Messenger.Register<NoodlePanelVisibilityChangedMessage>(visibility, m => visibility.Add(m.IsVisible));
        var wasOpen = Panels.IsPanelVisible(typeof(ZalsavexPanel));

        Assert.True(RhinoApp.RunScript("Plugin", echo: false));
        Assert.Equal(!wasOpen, Panels.IsPanelVisible(typeof(ZalsavexPanel)));
        Assert.Equal(!wasOpen, visibility.Last());
        Assert.True(RhinoApp.RunScript("Plugin", echo: false));
        Assert.Equal(wasOpen, Panels.IsPanelVisible(typeof(ZalsavexPanel)));
        Assert.Equal(wasOpen, visibility.Last());
        Messenger.Unregister<NoodlePanelVisibilityChangedMessage>(visibility);

        var panel = Assert.IsType<ZalsavexPanel>(Panels.GetPanel(typeof(ZalsavexPanel).GUID, null));
        // Eto control -> WPF user control -> WindowsFormsHost -> WinForms scroll panel -> the view's web view panel
        // (typed at run time: the test compiles against the stand-ins, the plug-in against the real assemblies).
        dynamic wpf = ((dynamic)panel.Content.Handler).Control;
        Assert.Same(((dynamic)plugin.Get<NoodleView>()).Content, wpf.Content.Child.Controls[0]);
    }
}
