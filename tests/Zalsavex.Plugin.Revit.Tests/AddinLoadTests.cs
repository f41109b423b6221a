using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;
using Zalsavex.Plugin.Revit.Events;
using Zalsavex.Plugin.Revit.UI;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class AddinLoadTests(RevitAddinHost host)
{
    /// <summary>
    /// Revit's part of the load: the manifest beside the add-in names its application class. Then the start-up's work
    /// past its WPF steps (the pane and the ribbon's images cannot be made here): the add-in's handlers on Revit's
    /// document and UI events, and its commands run and enabled as their availability classes say.
    /// </summary>
    [Fact]
    public void AddinLoadsFromItsManifestRegistersEventsAndRunsItsCommands()
    {
        var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ZalsavexRevit.addin")).Root!.Element("AddIn")!;
        Assert.Equal("Application", addIn.Attribute("Type")!.Value);
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly")!.Value));
        Assert.Same(typeof(PluginApplication), assembly.GetType(addIn.Element("FullClassName")!.Value));
        Assert.Equal(RevitConstants.ZalsavexPluginAppGuid, addIn.Element("ClientId")!.Value);
        Assert.IsAssignableFrom<IExternalApplication>(new PluginApplication());

        host.SubscribeStartupEvents();
        var handlers = host.Session.DescribeEventHandlers().ToList();
        Assert.Contains(handlers, h => h.StartsWith("DocumentOpened -> " + typeof(RevitDocumentEvents).FullName));
        Assert.Contains(handlers, h => h.StartsWith("DocumentChanged -> " + typeof(RevitDocumentEvents).FullName));
        Assert.Contains(handlers, h => h.StartsWith("ViewActivated -> " + typeof(RevitDocumentEvents).FullName));
        Assert.Contains(handlers, h => h.StartsWith("SelectionChanged -> " + typeof(RevitEventsManager).FullName));

        // The document's state needs WPF here (the sheet model's System.Windows.Size), so the comment commands stay off.
        host.Open("office.json");
        Assert.True(host.Session.IsCommandAvailable(new CmdAvailabilityDefault()));
        Assert.False(host.Session.IsCommandAvailable(new CmdAvailabilityComment()));
        Assert.Equal(Result.Succeeded, host.Session.RunExternalCommand(new ZalsavexPaneCmd(), out _));
    }
}
