using Autodesk.Revit.UI;
using Xunit;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.Revit.UI;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class AddinLoadTests(RevitAddinHost host)
{
    /// <summary>
    /// The add-in loaded from its manifest by Revit's stand-in: OnStartup succeeds and leaves its ribbon panel (the pane
    /// button and the four commands under their availability classes), the dockable pane and its handlers on Revit's
    /// events; the silent sign-in has signed the saved user in.
    /// </summary>
    [Fact]
    public void AddinLoadsFromItsManifestWithRibbonPaneEventsAndSignIn()
    {
        Assert.Equal(Result.Succeeded, host.StartupResult);
        Assert.Equal(
            [
                ("Plugin", typeof(ZalsavexPaneCmd), typeof(CmdAvailabilityDefault)),
                ("ZalsavexPluginAddComment", typeof(PlaceCommentCmd), typeof(CmdAvailabilityComment)),
                ("DisconnectDocCmd", typeof(DisconnectDocCmd), typeof(CmdAvailabilityDefault)),
                ("ReadMetadataCmd", typeof(ReadMetadataCmd), typeof(CmdAvailabilityDefault)),
                ("WriteMetadataCmd", typeof(WriteMetadataCmd), typeof(CmdAvailabilityDefault)),
            ],
            host.Session.Ribbon.Buttons.Select(b => (b.Name, Type.GetType(b.ClassName + ", Zalsavex.Plugin.Revit"), Type.GetType(b.AvailabilityClassName + ", Zalsavex.Plugin.Revit"))));

        var pane = Assert.Single(host.Session.Panes);
        Assert.Equal(PluginFacade.ZalsavexPaneId, pane.Id);
        Assert.IsType<ZalsavexPane>(pane.Provider);

        var handlers = host.Session.DescribeEventHandlers().ToList();
        Assert.Contains(handlers, h => h.StartsWith("DocumentOpened -> " + typeof(RevitDocumentEvents).FullName));
        Assert.Contains(handlers, h => h.StartsWith("DocumentChanged -> " + typeof(RevitDocumentEvents).FullName));
        Assert.Contains(handlers, h => h.StartsWith("DocumentPrinting -> " + typeof(CommentPrintSuppressionService).FullName));
        Assert.Contains(handlers, h => h.StartsWith("DockableFrameVisibilityChanged -> " + typeof(RevitEventsManager).FullName));
        Assert.True(host.Get<Auth.IUserCredentialsProvider>().IsUserLoggedIn);
    }

    /// <summary>The pane button hides the shown pane and shows it again; the button's text follows.</summary>
    [Fact]
    public void PaneButtonTogglesThePane()
    {
        var pane = host.Session.Panes.Single(p => p.Id == PluginFacade.ZalsavexPaneId);
        var button = host.Session.Ribbon.Buttons.Single(b => b.Name == "Plugin");
        var shown = pane.Shown;

        Assert.Equal(Result.Succeeded, host.OnMainThread(() => host.Session.RunExternalCommand(new ZalsavexPaneCmd(), out _)));
        Assert.Equal(!shown, pane.Shown);
        Assert.Equal(shown ? "Show pane" : "Hide pane", button.ItemText);

        host.OnMainThread(() => host.Session.RunExternalCommand(new ZalsavexPaneCmd(), out _));
        Assert.Equal(shown, pane.Shown);
        Assert.Equal(shown ? "Hide pane" : "Show pane", button.ItemText);
    }
}
